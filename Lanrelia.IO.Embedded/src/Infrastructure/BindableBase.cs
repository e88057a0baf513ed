using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lanrelia.Infrastructure
{
    /// <summary>
    /// Keeps property values by name and raises PropertyChanged when one changes.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The value stored under the name, null while none is; dynamic, so it assigns to the
        /// property's own type.
        /// </summary>
        protected dynamic Get([CallerMemberName] string name = null)
            => values.TryGetValue(name, out var value) ? value : null;

        protected void Set<T>(T value, [CallerMemberName] string name = null)
        {
            if (values.TryGetValue(name, out var old) && Equals(old, value))
            {
                return;
            }

            values[name] = value;
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
