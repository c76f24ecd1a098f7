/*
 * Base class for property change notices. SetField stores a value and raises PropertyChanged only
 * when EqualityComparer reports a difference, and the caller's name is filled in by
 * CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SessionTimer.App;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Setzt <paramref name="field"/> und meldet die Änderung; <c>true</c> bei tatsächlicher Änderung.</summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
