/*
 * Holds serial line parameters, defaulting to 8 data bits, one stop bit and no parity. Clone
 * copies all five, so a stored copy is unaffected by later changes.
 */
using System;
using System.IO.Ports;

namespace Lanrelia.IO.Embedded.Serial
{
    public class SerialPortSettings : ICloneable
    {
        public string Port { get; set; }
        /// <summary>
        /// Connect does nothing while this is 0 or less.
        /// </summary>
        public int Speed { get; set; }
        public Parity ParityType { get; set; }
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;

        public SerialPortSettings() { ParityType = Parity.None; }
        public object Clone() =>
            new SerialPortSettings()
            {
                Port = Port,
                Speed = Speed,
                ParityType = ParityType,
                DataBits = DataBits,
                StopBits = StopBits
            };

        public void SetParity(Parity parity) => ParityType = parity;
    }
}
