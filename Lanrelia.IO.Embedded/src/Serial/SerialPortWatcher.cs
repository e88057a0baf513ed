using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Lanrelia.IO.Embedded.Serial
{
    /// <summary>
    /// Polls the system's serial port names and raises PortsChanged when the list changes; nothing
    /// is raised at start.
    /// </summary>
    public sealed class SerialPortWatcher
    {
        private static readonly Lazy<SerialPortWatcher> instance = new Lazy<SerialPortWatcher>(() => new SerialPortWatcher());

        private readonly Timer timer;
        private string[] knownPorts;

        private SerialPortWatcher()
        {
            knownPorts = ComPorts;
            timer = new Timer(_ => Poll(), null, 1000, 1000);
        }

        public static SerialPortWatcher Instance => instance.Value;

        public event EventHandler PortsChanged;

        /// <summary>
        /// The system's serial port names now, sorted.
        /// </summary>
        public string[] ComPorts => SerialPort.GetPortNames().OrderBy(x => x).ToArray();

        private void Poll()
        {
            var ports = ComPorts;

            if (!ports.SequenceEqual(knownPorts))
            {
                knownPorts = ports;
                PortsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
