/*
 * Exposes the note stored at a fixed position in a Record's DeviceData as a string property that a
 * grid or binder can read and write through the component-model API. Reads return null past the
 * end of the list, and writes first grow the list with blank Data entries. Change notices go to
 * three places: the base per-component handlers, a static handler list shared by every descriptor
 * with the same name, and the record's own PropertyChanged events, which are routed back through
 * OnValueChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DALNELIO.COM.Universal.Models
{
    /// <summary>
    /// Exposes one device's reference note, picked by index, as an editable string column on a
    /// Record. The name carries the index; the display name is the structure's CustomRowsName.
    /// </summary>
    public class EthalonPropertyDescriptor : PropertyDescriptor
    {
        private readonly Record record;
        private readonly int index;
        /// <summary>
        /// This is static and keyed by Name, so handlers added through one instance also fire when
        /// any other instance with the same name, on any record, raises a change.
        /// </summary>
        private static Dictionary<string, List<EventHandler>> handlers =
                new Dictionary<string, List<EventHandler>>();

        public EthalonPropertyDescriptor(Record record, string name, int index) : base(name, new Attribute[0])
        {
            this.record = record;
            this.index = index;
        }

        public override bool SupportsChangeEvents => true;

        public override string DisplayName => record.RecordStructure.CustomRowsName;

        public string Color { get { return "#FFFFFF"; } }

        public override Type ComponentType => typeof(Record);

        public override Type PropertyType => typeof(string);

        public override bool IsReadOnly => false;

        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Returns null rather than throwing when the record has no entry at index yet, for example
        /// when Count is 2 and index is 2. Non-Record components also give null.
        /// </summary>
        public override object GetValue(object component)
        {
            if (component is Record r)
            {
                if (r.DeviceData.Count > index)
                    return r.DeviceData[index].Note;
            }
            return null;
        }

        public override void ResetValue(object component)
        {
        }

        /// <summary>
        /// Negative indexes and non-Record components are ignored. If Count is 1 and index is 3,
        /// the loop appends three new Data objects so that DeviceData[3] exists before its Note is
        /// set.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            if (component is Record r)
            {
                if (index >= 0)
                {
                    while (r.DeviceData.Count <= index)
                    {
                        r.DeviceData.Add(new Data());
                    }
                    r.DeviceData[index].Note = (string)Convert.ChangeType(value, typeof(string));
                    OnValueChanged(component, new PropertyChangedEventArgs(Name));
                }
            }
        }

        private void PropertyChanged(object sender, EventArgs e)
        {
            OnValueChanged(sender, e);
        }

        protected override void OnValueChanged(object component, EventArgs e)
        {
            base.OnValueChanged(component, e);
            if (!handlers.TryGetValue(Name, out var propHandlers))
            {
                return;
            }
            foreach (var handler in propHandlers)
            {
                handler.Invoke(component, e);
            }
        }

        public override void AddValueChanged(object component, EventHandler handler)
        {
            base.AddValueChanged(component, handler);

            if (!handlers.ContainsKey(Name))
            {
                handlers.Add(Name, new List<EventHandler>());
            }

            var propHandlers = handlers[Name];
            // The Contains check keeps one entry per distinct handler, so registering the same
            // handler again does not make this list call it twice.
            if (!propHandlers.Contains(handler))
            {
                propHandlers.Add(handler);
            }

            // After this, any property change the record reports is forwarded as a change of this
            // column.
            if (component is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += PropertyChanged;
            }
        }

        public override void RemoveValueChanged(object component, EventHandler handler)
        {
            base.RemoveValueChanged(component, handler);

            if (handlers.ContainsKey(Name))
            {
                var propHandlers = handlers[Name];
                if (propHandlers.Contains(handler))
                {
                    propHandlers.Remove(handler);
                }
            }

            if (component is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged -= PropertyChanged;
            }
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
