/*
 * Base for view models. It raises PropertyChanged, with the calling property's name filled in by
 * the compiler.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CleanMaster.Utils;

public class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses object.Equals, so an equal value or two nulls raises nothing and returns false.
        // Setters use the returned true to run follow-up work such as refiltering.
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
