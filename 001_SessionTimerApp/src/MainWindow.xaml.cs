/*
 * Main window that hides itself on minimize when the MinimizeToTray callback returns true.
 * ShowFromTray restores, activates and raises the window again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SessionTimer.App.Services;
using SessionTimer.Core;

namespace SessionTimer.App;

public partial class MainWindow : Window
{
    /// <summary>Wird beim Minimieren abgefragt; <c>true</c> versteckt das Fenster.</summary>
    public Func<bool> MinimizeToTray { get; set; } = () => true;

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && MinimizeToTray())
        {
            Hide();
        }
    }

    public void ShowFromTray()
    {
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Setting and then clearing Topmost brings the window to the front without leaving it
        // permanently on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }
}
