/*
 * Describes one measuring device: its name, serial port settings, protocol, channel and address,
 * the physical unit and prefix a reading is requested in, a color and the decimal places used when
 * values are formatted. Clone makes an independent copy, including a cloned port settings object.
 */
using Lanrelia.IO.Embedded.Protocols;
using Lanrelia.IO.Embedded.Serial;
using Lanrelia.IO.Embedded.Units;
using Lanrelia.Infrastructure.Units;
using System;
using System.Xml.Serialization;

namespace DALNELIO.COM.Universal.Models
{
    public class Device : ICloneable
    {
        public string Name { get; set; }
        public int Channel { get; set; } = 1;
        public SerialPortSettings SerialPortSettings { get; set; }
        public string Color { get; set; }

        public ProtocolType Protocol { get; set; }
        /// <summary>
        /// Marked XmlIgnore, as PhysicalPrefix is, so a serializer that honors the attribute leaves
        /// it out. A device built through the constructor starts with Pa and no prefix.
        /// </summary>
        [XmlIgnore]
        public PhysicalUnit PhysicalUnit { get; set; }
        [XmlIgnore]
        public PhysicalPrefix PhysicalPrefix { get; set; }
        public int Address { get; set; }

        public int DecimalPlaces { get; set; }

        public Device(string name)
        {
            Name = name;
            SerialPortSettings = new SerialPortSettings();
            PhysicalUnit = PhysicalUnit.Pa;
            // Defaults are three decimal places, unit Pa and no prefix, while Channel starts at 1
            // through its initializer.
            DecimalPlaces = 3;
            PhysicalPrefix = PhysicalPrefix.None;
        }

        public object Clone()
        {
            // Name goes through the constructor and the rest through the initializer.
            // SerialPortSettings is cloned, so changing the copy's port leaves the source device
            // unchanged.
            return new Device(Name)
            {
                PhysicalUnit = PhysicalUnit,
                PhysicalPrefix = PhysicalPrefix,
                Protocol = Protocol,
                Channel = Channel,
                Color = Color,
                Address = Address,
                DecimalPlaces = DecimalPlaces,
                SerialPortSettings = (SerialPortSettings)SerialPortSettings.Clone()
            };
        }
    }
}
