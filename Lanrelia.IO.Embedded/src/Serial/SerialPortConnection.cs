/*
 * Holds one pooled serial port chosen by settings and opens it under the lock object the pool
 * keeps for that port. It exposes raw read and write calls that echo all traffic to the console. A
 * port watcher's change events trigger reconnection when the configured port reappears and
 * disconnection when it vanishes. Id hands out the pool's lock object, so connections sharing one
 * physical port can serialize their exchanges on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.IO.Ports;
using Lanrelia.IO.Embedded.Readers;
using System.Management;
using System.Text;

namespace Lanrelia.IO.Embedded.Serial
{
    public sealed class SerialPortConnection : IConnection
    {
        private object lockerSurrogate;
        private SerialPort port;
        private SerialPortSettings settings;
        public event EventHandler ConnectionStateChanged;
        public bool IsConnected => port?.IsOpen ?? false;

        public SerialPortConnection()
        {
            SerialPortWatcher.Instance.PortsChanged += Watcher_PortsChanged;
        }

        /// <summary>
        /// Serializes the reconnect and disconnect work that watcher events start on pool threads.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Runs on a thread-pool task, off the watcher's thread. Disconnect also runs when no port
        /// is held, so ConnectionStateChanged fires on each port change while disconnected.
        /// </summary>
        private void Watcher_PortsChanged(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                lock(locker)
                {
                    if (!IsConnected && SerialPortWatcher.Instance.ComPorts.Contains(settings?.Port))
                        Reconnect();
                    if (port == null || !SerialPortWatcher.Instance.ComPorts.Contains(port.PortName))
                        Disconnect();
                }
            });
        }

        /// <summary>
        /// Retries with the settings last passed to Connect, even ones Connect rejected.
        /// </summary>
        public bool Reconnect()
        {
            if (settings != null)
            {
                Connect(settings);
            }

            return IsConnected;
        }

        public void Connect(SerialPortSettings settings)
        {
            // Stored before validation so a later Reconnect retries these settings. An unset port
            // or a speed of 0 or less returns without raising any event.
            this.settings = settings;

            if (settings.Port == null || settings.Speed <= 0)
            {
                return;
            }

            try
            {
                // A port still held from an earlier Connect is handed back first, and the lock of
                // the port now taken replaces the cached one.
                SerialPortPool.Instance.ReturnInstance(port);
                port = SerialPortPool.Instance.GetPort(settings);
                lockerSurrogate = null;

                // Id is read after lockerSurrogate is cleared, so this is the lock the pool holds
                // for the new port.
                lock (Id)
                {
                    if (!(port?.IsOpen ?? false))
                    {
                        port.Open();
                    }
                }
                ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch(Exception)
            {
                // Any failure while taking or opening the port hands it back to the pool and
                // raises ConnectionStateChanged.
                Disconnect();
            }
        }

        public void Disconnect()
        {
            // Taken in one step, so two Disconnects at once hand the port back only once.
            SerialPortPool.Instance.ReturnInstance(System.Threading.Interlocked.Exchange(ref port, null));
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads exactly count bytes, logging each as ASCII and then all of them as decimals. A
        /// closed port gives an empty array, and so does any read failure such as a timeout, since
        /// the failure is swallowed.
        /// </summary>
        public byte[] ReadData(int count)
        {   
            if (IsConnected)
            {
                Console.Write(DateTime.Now.ToLongTimeString());
                Console.Write(" R: ");
                byte[] result = new byte[count];

                try
                {
                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = (byte)port.ReadByte();
                        Console.Write(Encoding.ASCII.GetString(result, i, 1) ?? "");
                    }

                    return result;
                }
                catch { }
                finally
                {
                    Console.Write(" : ");
                    Console.WriteLine(string.Join(" ", result));
                }
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Collects bytes until endOfLine (13 by default), which is left out of the result. A
        /// failure midway discards the bytes already read and returns an empty array.
        /// </summary>
        public byte[] ReadLine(byte endOfLine = 13)
        {
            if (IsConnected)
            {
                Console.Write(DateTime.Now.ToLongTimeString());
                Console.Write(" R: ");
                List<byte> result = new List<byte>();
                
                try
                {
                    while (true)
                    {
                        var data = (byte)port.ReadByte();
                        
                        Console.Write(Encoding.ASCII.GetString(new[] { data }) ?? "");
                        if (data == endOfLine) { break; }
                        result.Add(data);
                    }
                    return result.ToArray();
                }
                catch { }
                finally
                {
                    Console.Write(" : ");
                    Console.WriteLine(string.Join(" ", result));
                }
            }
            return Array.Empty<byte>();
        }

        public void WriteData(byte[] data)
        {
            if (IsConnected)
            {
                Console.Write(DateTime.Now.ToLongTimeString());
                Console.Write(" W: ");
                // Stale bytes in both buffers are dropped first, so the next read sees only the
                // reply to this write.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                port.Write(data, 0, data.Length);
                Console.WriteLine(Encoding.ASCII.GetString(data));
            }
        }

        public object Id
        {
            get
            {
                // Cached on first use while a port is set, kept after Disconnect and renewed by
                // Connect.
                if(lockerSurrogate == null && port != null)
                {
                    lockerSurrogate = SerialPortPool.Instance.PoolLocker[port];
                }

                return lockerSurrogate;
            }
        }

        public void Dispose()
        {
            Disconnect();
            // Unsubscribing keeps the singleton watcher from calling into this disposed
            // connection.
            SerialPortWatcher.Instance.PortsChanged -= Watcher_PortsChanged;
        }
    }
}
