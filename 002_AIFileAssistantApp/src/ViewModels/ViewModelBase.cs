using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace AIFileAssistant.App.ViewModels;

/// <summary>
/// View models publish change notifications through this base class.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    /// <summary>
    /// Raised when a view-model property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Notifies bindings that a property changed.
    /// </summary>
    /// <param name="propertyName">The changed property name.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Updates a backing field and raises notifications only when its value changed.
    /// </summary>
    /// <typeparam name="T">The field type.</typeparam>
    /// <param name="field">The backing field to mutate.</param>
    /// <param name="value">The new field value.</param>
    /// <param name="propertyName">The changed property name.</param>
    /// <returns><see langword="true"/> when the field changed; otherwise <see langword="false"/>.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default comparer, so reference types without value equality notify only when
        // the reference itself changes.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // The field is set before notifying, so handlers read the new value.
        OnPropertyChanged(propertyName);
        return true;
    }
}
