/*
 * Puts a notification area icon on screen as soon as it is constructed, with an Open / Exit menu
 * whose Open item and a double-click both call the same show callback. Menu captions and the
 * tooltip can be replaced later. Disposing hides the icon before releasing its menu and the icon
 * itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SessionTimer.App.Services;

/// <summary>The notification area icon with its Open / Exit menu.</summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>The longest tooltip NotifyIcon accepts.</summary>
    private const int MaxTooltipLength = 127;

    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _open;
    private readonly ToolStripMenuItem _exit;

    public TrayIcon(Icon icon, Action show, Action exit)
    {
        _open = new ToolStripMenuItem("Open", null, (_, _) => show());
        _exit = new ToolStripMenuItem("Exit", null, (_, _) => exit());
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { _open, _exit });
        _icon = new NotifyIcon
        {
            Icon = icon,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => show();
    }

    public void SetTexts(UiText text)
    {
        _open.Text = text.TrayOpen;
        _exit.Text = text.TrayExit;
    }

    public void SetTooltip(string text)
    {
        // A 200-character text keeps its first 127 characters; anything up to the limit passes
        // unchanged.
        _icon.Text = text.Length > MaxTooltipLength ? text[..MaxTooltipLength] : text;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
