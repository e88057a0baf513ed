/*
 * Polls a Modbus-style device over a serial port. Start merges items with their callbacks and
 * launches one background loop. On each pass, for every item in turn and under a shared lock, the
 * loop sends a read request, reads a reply of fixed length, checks it and passes the decoded
 * payload to the item's callback. WriteData takes the same lock, so a write never interleaves with
 * a poll pass on the wire. StopAsync cancels the loop and resets the port, items and device
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanrelia.IO.Embedded.Crc;

namespace Lanrelia.IO.Embedded.Readers
{
    public class ModbusSerialPortReader
    {
        private SerialPort port;
        private int deviceAddress;
        /// <summary>
        /// Each key is polled once per pass. Start adds only keys not yet present, so an existing
        /// callback is kept.
        /// </summary>
        private Dictionary<MemoryItem, Action<object>> itemsToListen = new Dictionary<MemoryItem, Action<object>>();
        private object locker = new object();
        private Task task;
        private CancellationTokenSource cancellationTokenSource;

        public event EventHandler ListeningStateChanged;
        public bool IsListening
        {
            get => isRunning;
            private set
            {
                if(isRunning != value)
                {
                    isRunning = value;
                    ListeningStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private bool isRunning;
        /// <summary>
        /// A different port, the first one included, stops the running loop, blocking until it
        /// ends, and replaces the cancellation source. The same port keeps the source and only adds
        /// items and updates the device address. Only one loop runs at a time, so a Start while
        /// listening just extends the set seen by the next pass.
        /// </summary>
        internal void Start (SerialPort port, Dictionary<MemoryItem, Action<object>> itemsToListen, int deviceAddress)
        {
            if (this.port != port)
            {
                StopAsync().Wait();
                this.port = port;
                cancellationTokenSource = new CancellationTokenSource();
            }

            lock (locker)
            {
                foreach (var item in itemsToListen)
                {
                    if (!this.itemsToListen.ContainsKey(item.Key))
                    {
                        this.itemsToListen.Add(item.Key, item.Value);
                    }
                }
            }

            this.deviceAddress = deviceAddress;
            if (!IsListening)
            {
                IsListening = true;
                task = Task.Run(() => 
                {
                    while (!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Exception error = null;
                        int errorCount = 0;

                        lock (locker)
                        {
                            foreach (var item in this.itemsToListen)
                            {
                                try
                                {
                                    byte[] buffer = ReadData(port, item.Key);

                                    // A reply that fails these checks is dropped without counting
                                    // as an error. Only exceptions, such as a read timeout, raise
                                    // errorCount.
                                    if (IsDataOk(buffer, item.Key))
                                    {
                                        var data = GetDataFromReadBuffer(buffer, item.Key);
                                        item.Value.Invoke(data);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    errorCount++;
                                    error = ex;
                                }
                            }
                        }

                        // The task faults and the loop ends only when every item in one pass
                        // failed, so a later Start polls again.
                        if(errorCount >= this.itemsToListen.Count)
                        {
                            // After cancellation, errors from the aborted reads are ignored, and
                            // the while condition ends the loop normally.
                            if(!cancellationTokenSource.Token.IsCancellationRequested)
                            {
                                IsListening = false;
                                throw error;
                            }
                        }
                    }
                }, cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Reads exactly the expected reply length byte by byte. It checks for cancellation before
        /// each byte, so StopAsync can break into a long reply.
        /// </summary>
        private byte[] ReadData(SerialPort port, MemoryItem item)
        {
            var request = CreateReadRequest(item);
            var buffer = CreateReadBuffer(item);

            port.Write(request, 0, request.Length);

            for (int i = 0; i < buffer.Length; i++)
            {
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
                buffer[i] = (byte)port.ReadByte();
            }

            return buffer;
        }

        /// <summary>
        /// Encodes the value before taking the lock, then sends it under the lock shared with the
        /// poll loop. The reply is read as a fixed 8 bytes and checked as an echo of the request.
        /// </summary>
        public bool WriteData(object data, SerialPort port, MemoryItem item)
        {
            var parsedData = DataParser.ParseData(data, item);
            lock (locker)
            {
                return WriteData(parsedData, port, item);
            }
        }

        private bool WriteData(byte[] data, SerialPort port, MemoryItem item)
        {
            var request = CreateWriteRequest(data, item);
            var buffer = new byte[8];

            port.Write(request, 0, request.Length);

            for (int i = 0; i < buffer.Length; i++)
            {
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
                buffer[i] = (byte)port.ReadByte();
            }

            return IsDataOk(buffer, request, item);
        }

        /// <summary>
        /// Drops the 3 header bytes (address, command, byte count) and the 2 CRC bytes; a 9-byte
        /// Long reply leaves 4 payload bytes.
        /// </summary>
        private object GetDataFromReadBuffer(byte[] buffer, MemoryItem item)
        {
            return DataParser.ParseData(buffer.Take(buffer.Length - 2).Skip(3).ToArray(), item);
        }

        private byte[] CreateReadBuffer(MemoryItem item)
        {
            // 3 header bytes, Size payload bytes and 2 CRC bytes, so a Float item expects 9.
            return new byte[item.Size + 5];
        }

        /// <summary>
        /// The awaited task's fault is swallowed, so a loop that already stopped on errors does not
        /// make StopAsync throw.
        /// </summary>
        internal async Task StopAsync()
        {
            cancellationTokenSource?.Cancel();
            if(task != null)
                try
                {
                    await task;
                }
                catch { }

            port = null;
            itemsToListen.Clear();
            IsListening = false;
            deviceAddress = 0;
        }

        /// <summary>
        /// Builds an 8-byte frame: device address, command, data address high then low, item.Size
        /// high then low, and the CRC. On a little-endian host, DataAddress 0x0102 goes out as 01
        /// 02, and a Float item's count as 00 04.
        /// </summary>
        private byte[] CreateReadRequest(MemoryItem item)
        {
            byte addressLength = 2;
            byte dataLength = 2;
            var request = new byte[2 + addressLength + dataLength + 2];

            request[0] = (byte)deviceAddress;
            request[1] = (byte)item.ReadCommand;

            for (int i = 0; i < addressLength; i++)
            {
                request[2 + i] = BitConverter.GetBytes(item.DataAddress)[addressLength - 1 - i];
            }

            for (int i = 0; i < dataLength; i++)
            {
                request[2 + addressLength + i] = BitConverter.GetBytes(item.Size)[dataLength - 1 - i];
            }

            // The CRC covers every byte before it and is appended in BitConverter byte order.
            ushort crc = Crc16.ModbusCRC(request, (byte)(request.Length - 2));
            request[request.Length - 2] = BitConverter.GetBytes(crc)[0];
            request[request.Length - 1] = BitConverter.GetBytes(crc)[1];
            return request;
        }

        /// <summary>
        /// Uses the same header as the read request, with ReadCommand as the command byte, then a
        /// byte count equal to Size, the Size data bytes and the CRC. A Short item gives 11 bytes.
        /// data must hold at least Size bytes, so a String value needs 19 characters or more.
        /// </summary>
        private byte[] CreateWriteRequest(byte[] data, MemoryItem item)
        {
            byte addressLength = 2;
            byte dataLength = 2;
            var request = new byte[item.Size + 2 + addressLength + dataLength + 3];

            request[0] = (byte)deviceAddress;
            request[1] = (byte)item.ReadCommand;            

            for (int i = 0; i < addressLength; i++)
            {
                request[2 + i] = BitConverter.GetBytes(item.DataAddress)[addressLength - 1 - i];
            }

            for (int i = 0; i < dataLength; i++)
            {
                request[2 + addressLength + i] = BitConverter.GetBytes(item.Size)[dataLength - 1 - i];
            }

            int offset = 2 + addressLength + dataLength;

            request[offset] = (byte)item.Size;
            for (int i = 0; i < item.Size; i++)
            {
                request[offset + 1 + i] = data[i];
            }


            ushort crc = Crc16.ModbusCRC(request, (byte)(request.Length - 2));            
            request[offset + 1 + item.Size] = BitConverter.GetBytes(crc)[0];
            request[offset + 2 + item.Size] = BitConverter.GetBytes(crc)[1];
            return request;
        }

        /// <summary>
        /// Accepts a reply only when its CRC matches, it echoes the command, its byte count equals
        /// Size, and its address matches unless deviceAddress is 0. Every check is evaluated, since
        /// &amp; does not short-circuit.
        /// </summary>
        private bool IsDataOk(byte[] buffer, MemoryItem item)
        {
            if (buffer == null)
                return false;

            int length = item.Size;
            ushort crc = Crc16.ModbusCRC(buffer, (byte)(buffer.Length - 2));

            if(length == 0)
            {
                length = buffer[2];
            }

            return true &
                (buffer[buffer.Length - 2] == BitConverter.GetBytes(crc)[0]) &
                (buffer[buffer.Length - 1] == BitConverter.GetBytes(crc)[1]) &
                (deviceAddress == 0 || buffer[0] == deviceAddress) &
                (buffer[1] == (byte)item.ReadCommand) &
                (buffer[2] == length);
        }

        /// <summary>
        /// Builds the expected reply from the first bytes of the sent request plus a CRC computed
        /// over the received bytes, then compares bytes 1 to 7. So the command, data address and
        /// count must be echoed, and the received CRC must be consistent. Byte 0 is checked on its
        /// own, and device address 0 accepts any.
        /// </summary>
        private bool IsDataOk(byte[] rec_buffer, byte[] send_buffer, MemoryItem item)
        {
            if (rec_buffer == null)
                return false;

            var buffer = new byte[rec_buffer.Length];
            Array.Copy(send_buffer, buffer, rec_buffer.Length);
            ushort crc = Crc16.ModbusCRC(rec_buffer, (byte)(rec_buffer.Length - 2));
            buffer[rec_buffer.Length - 2] = BitConverter.GetBytes(crc)[0];
            buffer[rec_buffer.Length - 1] = BitConverter.GetBytes(crc)[1];

            if (deviceAddress != 0 && rec_buffer[0] != deviceAddress)
                return false;

            for (byte i = 1; i < 8; i++)
            {
                if (rec_buffer[i] != buffer[i])
                    return false;
            }

            return true;
        }
    }
}
