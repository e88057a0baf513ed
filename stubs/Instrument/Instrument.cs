// Stand-in for the serial instruments (a device is not rebuilt): it answers, on its end of a
// serial line, the requests that the drivers in Lanrelia.IO.Embedded send, with replies computed
// from the reading, unit codes, status flags and stored records it is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Instrument
{
    public sealed class Instrument : IDisposable
    {
        private const byte CR = 0x0D, STX = 0x02, ETX = 0x03;

        private readonly SerialPort port;
        private readonly string protocol;
        private readonly Thread thread;
        private readonly Dictionary<int, byte[]> written = new Dictionary<int, byte[]>();
        private volatile bool running = true;
        private int recordPosition = -1;

        /// <param name="protocol">DALNELIO80, LFC80, LHM, TLDMM, TLDMM2, SCPI, LPC300, PM111 or PM111_Battery.</param>
        public Instrument(string portName, string protocol)
        {
            this.protocol = protocol;
            port = new SerialPort(portName, 9600) { ReadTimeout = 200 };
            port.Open();
            thread = new Thread(Serve) { IsBackground = true, Name = "Instrument " + protocol };
            thread.Start();
        }

        /// <summary>Readings of channels 1 and 2.</summary>
        public double[] Readings { get; } = { 0, 0 };

        /// <summary>Unit codes of channels 1 and 2 (LR-Cal, LPC300, Modbus).</summary>
        public int[] UnitCodes { get; } = { 0, 0 };

        /// <summary>Modbus prefix codes of channels 1 and 2.</summary>
        public int[] PrefixCodes { get; } = { 0, 0 };

        /// <summary>SCPI functions of channels 1 and 2.</summary>
        public string[] Functions { get; } = { "VOLT", "VOLT" };

        /// <summary>The unit as an LHM names it.</summary>
        public string UnitName { get; set; } = "bar";

        public bool Zero { get; set; }

        /// <summary>'+', '-' or none.</summary>
        public char? Peak { get; set; }

        public bool LowBattery { get; set; }

        public int Decimals { get; set; } = 3;

        /// <summary>Stored records as the instrument numbers them.</summary>
        public List<(int Index, float Value)> Records { get; } = new List<(int, float)>();

        public DateTime LogDate { get; set; } = new DateTime(2026, 1, 2, 3, 4, 5);

        public int IntervalSeconds { get; set; } = 60;

        public bool Measuring { get; set; }

        /// <summary>This many next replies are spoiled: a broken frame end, or a wrong CRC.</summary>
        public int CorruptReplies { get; set; }

        /// <summary>Requests answered so far.</summary>
        public int Requests { get; private set; }

        private bool IsModbus => protocol.StartsWith("PM111");

        private void Serve()
        {
            var request = new List<byte>();

            while (running)
            {
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }

                request.Add((byte)b);
                var reply = IsModbus ? Modbus(request) : Text(request);

                if (reply != null)
                {
                    request.Clear();
                    if (reply.Length > 0)
                    {
                        Requests++;
                        if (CorruptReplies > 0)
                        {
                            CorruptReplies--;
                            reply[reply.Length - 1] ^= 0x5A;
                        }
                        port.Write(reply, 0, reply.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Null while the request is incomplete, an empty reply for a request that gets no answer.
        /// </summary>
        private byte[] Text(List<byte> request)
        {
            var last = request[request.Count - 1];

            if (last == ';')
            {
                recordPosition = -1;
                return Array.Empty<byte>();
            }
            if (protocol == "LPC300" ? last != ETX : last != CR)
            {
                return null;
            }

            var command = Encoding.ASCII.GetString(request.ToArray()).Trim('\r', (char)STX, (char)ETX, ';');

            switch (protocol)
            {
                case "SCPI":
                    return Scpi(command);
                case "LPC300":
                    return Lpc300(command);
                default:
                    return LrCal(command);
            }
        }

        private byte[] Scpi(string command)
        {
            var channel = command.Length > 1 && char.IsDigit(command[command.Length - 2]) ? command[command.Length - 2] - '1' : 0;

            if (command.StartsWith("SENS:FUNC"))
                return Ascii(Functions[channel] + "\r");
            if (command.StartsWith("VAL"))
                return Ascii(Readings[channel].ToString(CultureInfo.InvariantCulture) + "\r");
            return Array.Empty<byte>();
        }

        private byte[] Lpc300(string command)
        {
            var channel = command == "a01100" || command == "c00600" ? 1 : 0;
            var field = command.StartsWith("a")
                ? UnitCodes[channel].ToString("D3")
                : Readings[channel].ToString("0.000000", CultureInfo.InvariantCulture).PadLeft(12);

            return Ascii($"{(char)STX}{command}{field}{(char)ETX}");
        }

        private byte[] LrCal(string command)
        {
            if (command == "p000")
                return protocol == "LHM" ? LhmFrame() : LiveFrame();
            if (command == "L300000")
                return LogHeader();
            if (command.StartsWith("L2"))
                return Register(2, Records.Count);
            if (command.StartsWith("L8"))
                return Register(8, IntervalSeconds);
            if (command == "L600000" || command == "@")
                recordPosition++;
            if (command == "L600000" || command == "@" || command == "$")
                return recordPosition >= 0 && recordPosition < Records.Count ? Record(Records[recordPosition]) : Array.Empty<byte>();
            return Array.Empty<byte>();
        }

        private string Number(int width) => Readings[0].ToString("F" + Decimals, CultureInfo.InvariantCulture).PadLeft(width);

        /// <summary>
        /// Value, unit digit, zero, peak and battery marks, spaces between: 19 bytes.
        /// </summary>
        private byte[] LiveFrame()
            => Ascii($"{Number(7)} {UnitCodes[0]} {(Zero ? 'Z' : ' ')} {(Peak.HasValue ? 'p' : ' ')}{Peak ?? ' '} {(LowBattery ? "LB" : "  ")} \r");

        /// <summary>
        /// "$p0", the value, the unit by name, zero and peak marks: 21 bytes.
        /// </summary>
        private byte[] LhmFrame()
            => Ascii($"$p0{Number(7)}{UnitName,-6} {(Zero ? 'Z' : ' ')} {(Peak.HasValue ? 'p' : ' ')}\r");

        /// <summary>
        /// 'L', the register digit, 'R' while measuring, six digits and CR.
        /// </summary>
        private byte[] Register(int register, int value) => Ascii($"L{register}{(Measuring ? 'R' : 'S')}{value:D6}\r");

        private byte[] LogHeader()
        {
            var d = LogDate;
            switch (protocol)
            {
                case "LFC80":
                    return Ascii($"L30{Decimals}{UnitCodes[0]}000{d:yyMMddHHmmss}00000\r");
                case "LHM":
                    return Ascii($"L3{d:ssmmHHddMMyy}{new string('0', 13)}08{new string('0', 8)}\r");
                default:
                    return Ascii($"L3{Decimals}0000{UnitCodes[0]:D2}000800000\r");
            }
        }

        /// <summary>
        /// The 32-bit index and the float value, as the instrument's memory holds them.
        /// </summary>
        private static byte[] Record((int Index, float Value) record)
            => BitConverter.GetBytes(record.Index).Concat(BitConverter.GetBytes(record.Value)).ToArray();

        private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// A read is address, function, register, count and CRC; a write puts a byte count and the
        /// data before the CRC and is answered with the echo of its first six bytes.
        /// </summary>
        private byte[] Modbus(List<byte> request)
        {
            if (request.Count < 8)
                return null;

            var frame = request.ToArray();
            var register = frame[2] << 8 | frame[3];
            var size = frame[4] << 8 | frame[5];

            if (Crc(frame, 6) == (frame[6] | frame[7] << 8))
            {
                var data = ModbusRegister(register, size);
                var reply = new[] { frame[0], frame[1], (byte)size }.Concat(data).ToArray();
                return WithCrc(reply);
            }

            if (frame.Length < 9 + size)
                return null;

            if (Crc(frame, frame.Length - 2) != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
                return Array.Empty<byte>();

            written[register] = frame.Skip(7).Take(size).ToArray();
            return WithCrc(frame.Take(6).ToArray());
        }

        private byte[] ModbusRegister(int register, int size)
        {
            if (written.TryGetValue(register, out var data))
                return data.Take(size).ToArray();

            var unitRegisters = protocol == "PM111" ? new[] { 0x38D5, 0x38D7 } : new[] { 0x38E2, 0x38E4 };
            var channel = register == 0x16 || register == unitRegisters[1] || register == unitRegisters[1] - 1 ? 1 : 0;

            if (register == 0x12 || register == 0x16)
                return BitConverter.GetBytes((float)Readings[channel]);
            if (unitRegisters.Contains(register))
                return new[] { (byte)UnitCodes[channel] };
            return new[] { (byte)PrefixCodes[channel] };
        }

        private static byte[] WithCrc(byte[] frame)
        {
            var crc = Crc(frame, frame.Length);
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        /// <summary>Modbus CRC-16.</summary>
        private static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public void Dispose()
        {
            running = false;
            thread.Join(1000);
            port.Dispose();
        }
    }
}
