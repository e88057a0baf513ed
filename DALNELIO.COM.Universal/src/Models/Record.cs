using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DALNELIO.COM.Universal.Models
{
	[TypeDescriptionProvider(typeof(RecordDescriptorProvider))]
	public class Record
    {
        public DateTime DateTime { get; set; }
        public ObservableCollection<Data> DeviceData { get; set; }
        public RecordStructure RecordStructure { get; }
        public Record(RecordStructure recordStructure)
        {
            DeviceData = new ObservableCollection<Data>();
            this.RecordStructure = recordStructure;
        }
    }

    /// <summary>
    /// DeviceData layout: first CustomRows note cells, then ValuesPerDevice groups each holding one
    /// value per device in Devices order.
    /// </summary>
    public class RecordStructure
    {
        public List<Device> Devices { get; }
        public int CustomRows { get; set; }
        public int ValuesPerDevice { get; set; }
        public string CustomRowsName { get; set; }

        public RecordStructure(int customRows, string customRowName, int valuesPerDevice)
        {
            Devices = new List<Device>();
            CustomRows = customRows;
            ValuesPerDevice = valuesPerDevice;
            CustomRowsName = customRowName;
        }

        /// <summary>
        /// Custom cells always use 3 decimals. Example: CustomRows 2 with 3 devices, index 7 gives
        /// (7-2)%3 = 2, the third device. Throws if Devices is empty and index is past the custom
        /// cells.
        /// </summary>
        internal int GetNumberOfDecimalPlaces(int index)
        {
            if(index < CustomRows)
            {
                return 3;
            }
            return Devices[(index - CustomRows) % Devices.Count].DecimalPlaces;
        }
    }

    public class Data
    {
        public float? Value { get; set; }
        public string Note { get; set; }
    }

    public class RecordDescriptorProvider : TypeDescriptionProvider
    {
        public RecordDescriptorProvider()
            : base(TypeDescriptor.GetProvider(typeof(Record)))
        {
        }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            return new RecordDescriptor(
                base.GetTypeDescriptor(objectType, instance), instance as Record);
        }

    }

    /// <summary>
    /// Represents the record descriptor
    /// </summary>
    public class RecordDescriptor : CustomTypeDescriptor
    {
        private readonly RecordStructure recordStructure;
        private readonly Record record;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="parent">Type descriptor that provides fall-back default behavior</param>
        /// <param name="record"> associated record</param>
        public RecordDescriptor(ICustomTypeDescriptor parent, Record record)
            : base(parent)
        {
            this.recordStructure = record?.RecordStructure;
            this.record = record;
        }

        /// <summary>
        /// Retrieves a collection of property descriptors
        /// </summary>
        /// <returns>Property Descriptor Collection</returns>
        public override PropertyDescriptorCollection GetProperties()
        {
            var propertyDescriptorCollection = new List<PropertyDescriptor>();
            if (recordStructure != null)
            {
                for (int i = 0; i < recordStructure.CustomRows; i++)
                {
                    propertyDescriptorCollection.Add(new EthalonPropertyDescriptor(record, recordStructure.CustomRowsName + i.ToString(), i));
                }
                for (int valueId = 0; valueId < this.recordStructure.ValuesPerDevice; valueId++)
                {
                    foreach (var device in this.recordStructure.Devices)
                    {
                        var deviceIndex = this.recordStructure.Devices.IndexOf(device);
                        // Example: CustomRows 1, 2 devices, valueId 2, second device gives 1 + 2*2
                        // + 1 = 6.
                        int dataIndex = recordStructure.CustomRows
                            + valueId * this.recordStructure.Devices.Count()
                            + deviceIndex;

                        // The property name is the device name plus the value slot, so two devices
                        // with the same name give clashing names and share change handlers.
                        propertyDescriptorCollection.Add(new DataPropertyDescriptor(
                            record,
                            device.Name + valueId.ToString(),
                            device,
                            dataIndex));
                    }
                }
            }

            return new PropertyDescriptorCollection(propertyDescriptorCollection.ToArray());
        }

        /// <summary>
        /// Retrieves a collection of property descriptors
        /// </summary>
        /// <param name="attributes">Attributes</param>
        /// <returns>Property Descriptor Collection</returns>
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return this.GetProperties();
        }
    }

    /// <summary>
    /// Represents the Data property descriptor
    /// </summary>
    public class DataPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// Associated Record
        /// </summary>
        private readonly Record record;

        /// <summary>
        /// Associated Device
        /// </summary>
        private readonly Device device;
        private readonly int index;
        /// <summary>
        /// Static and keyed by property name, so handlers are shared by every descriptor and record
        /// with that name and stay referenced until removed.
        /// </summary>
        private static Dictionary<string, List<EventHandler>> handlers = new Dictionary<string, List<EventHandler>>();

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="record">Record</param>
        /// <param name="name">Device name</param>
        /// <param name="device">Associated device</param>
        /// <param name="index">Data index in list</param>
        public DataPropertyDescriptor(Record record, string name, Device device, int index)
            : base(name, new Attribute[0])
        {
            this.record = record;
            this.device = device;
            this.index = index;
        }

        /// <summary>
        /// Gets a value indicating whether this property descriptor support changing events
        /// </summary>
        public override bool SupportsChangeEvents => true;

        /// <summary>
        /// Gets the display name for the property
        /// </summary>
        public override string DisplayName => device.Name;

        public string Color => device.Color;

        /// <summary>
        /// Gets the type of the component to which property belong
        /// </summary>
        public override Type ComponentType => typeof(Record);

        /// <summary>
        /// Gets the type of the property
        /// </summary>
        public override Type PropertyType => typeof(double);

        /// <summary>
        /// Gets a value indicating whether the property is read-only
        /// </summary>
        public override bool IsReadOnly => false;

        /// <summary>
        /// Returns a value indicating whether resetting the component will change the value of the component
        /// </summary>
        /// <param name="component">Component to check</param>
        /// <returns>True or false</returns>
        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Returns the current value of the property on the component
        /// </summary>
        /// <param name="component">Component from which to retrieve the value</param>
        /// <returns>Current value of the property on the component</returns>
        public override object GetValue(object component)
        {
            var recordComponent = component as Record;
            if (recordComponent != null && recordComponent.DeviceData.Count > index)
            {
	            if (recordComponent.DeviceData[index].Value != null)
	            {
		            // Decimal places come from the record given at construction, not from the
		            // component passed in.
		            return Helpers.FormatNumber(recordComponent.DeviceData[index].Value, this.record.RecordStructure.GetNumberOfDecimalPlaces(this.index));
	            }
				return null;
			}
			return null;
        }

        /// <summary>
        /// Will have no effect because <see cref="CanResetValue"/> will always return false
        /// </summary>
        /// <param name="component">Component to reset</param>
        public override void ResetValue(object component)
        {
        }

        /// <summary>
        /// Sets the value of the component to a different value
        /// </summary>
        /// <param name="component">Component from which to retrieve the value</param>
        /// <param name="value">The new value</param>
        public override void SetValue(object component, object value)
        {
            var recordComponent = component as Record;
            if (recordComponent != null)
            {
                // Missing cells up to the index are filled with empty Data so assigning a later
                // column works on a short record.
                if (this.index >= 0)
                {
                    while (recordComponent.DeviceData.Count <= this.index)
                    {
                        recordComponent.DeviceData.Add(new Data());
                    }

                    // A null value is stored as 0, not as an empty cell.
                    recordComponent.DeviceData[this.index].Value = (float?)Convert.ChangeType(value ?? 0f, typeof(float));
                    this.OnValueChanged(component, new PropertyChangedEventArgs(this.Name));
                }
            }
        }

        private void PropertyChanged(object sender, EventArgs e)
        {
            this.OnValueChanged(sender, e);
        }

        protected override void OnValueChanged(object component, EventArgs e)
        {
            base.OnValueChanged(component, e);
            if (handlers.TryGetValue(this.Name, out var currentHandlers))
            {
                foreach (var handler in currentHandlers)
                {
                    handler(component, e);
                }
            }
        }

        /// <summary>
        /// Duplicate handlers are stored once per name. Records themselves do not implement
        /// INotifyPropertyChanged, so the notifier hook only applies to other components.
        /// </summary>
        public override void AddValueChanged(object component, EventHandler handler)
        {
            base.AddValueChanged(component, handler);
            if (!handlers.ContainsKey(this.Name))
            {
                handlers.Add(this.Name, new List<EventHandler>());
            }
            var currentHandlers = handlers[this.Name];
            if (!currentHandlers.Contains(handler))
            {
                currentHandlers.Add(handler);
            }

            if (component is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += this.PropertyChanged;
            }
        }

        public override void RemoveValueChanged(object component, EventHandler handler)
        {
            base.RemoveValueChanged(component, handler);

            if (handlers.ContainsKey(this.Name))
            {
                var currentHandlers = handlers[this.Name];
                if (currentHandlers.Contains(handler))
                {
                    currentHandlers.Remove(handler);
                }
            }

            if (component is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged -= this.PropertyChanged;
            }
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
