/*
 * Base for view models that raise PropertyChanged when a setter stores a new value.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelveRa;

public abstract class ViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void SetValueAndNotifyIfChanged<T>(T value, ref T field, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early, so reassigning the current value raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
