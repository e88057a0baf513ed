/*
 * Exercises the serial protocol drivers and DataAcquisitionService end to end against the
 * Instrument class, over a real pseudo-terminal pair that socat creates. Most tests build a
 * SerialLine, set the instrument's readings, unit codes, flags or records, then connect a service
 * or a driver to the device end and check the values, units, records or errors that come back.
 * SerialLine creates the socat process, then the instrument, then any extra connections, and its
 * Dispose releases them in the reverse order.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded;
using Lanrelia.IO.Embedded.Protocols;
using Lanrelia.IO.Embedded.Protocols.LR_Cal;
using Lanrelia.IO.Embedded.Serial;
using Lanrelia.IO.Embedded.Units;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DALNELIO.COM.Universal.Tests
{
    /// <summary>
    /// A socat pty pair: the program opens one end as its serial port, the instrument stand-in
    /// answers on the other.
    /// </summary>
    internal sealed class SerialLine : IDisposable
    {
        /// <summary>
        /// A fresh folder per line keeps the two symlinks of parallel or repeated tests apart, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly List<SerialPortConnection> connections = new List<SerialPortConnection>();

        public SerialLine(string protocol)
        {
            Directory.CreateDirectory(folder);
            DevicePort = Path.Combine(folder, "device");
            var instrumentPort = Path.Combine(folder, "instrument");
            // socat links each pty to a fixed name in the folder; raw mode with echo off passes
            // the bytes unchanged, which the binary Modbus frames and record downloads need.
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={DevicePort} pty,raw,echo=0,link={instrumentPort}")
            {
                UseShellExecute = false
            });
            // socat creates its links asynchronously, so the test waits up to ten seconds for both
            // to exist before the instrument opens its end.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(DevicePort) && File.Exists(instrumentPort), 10000));
            Instrument = new Instrument.Instrument(instrumentPort, protocol);
        }

        public string DevicePort { get; }

        public Instrument.Instrument Instrument { get; }

        /// <summary>
        /// Every device built here points at the same device end at 9600 baud, the rate the
        /// Instrument opens its end at.
        /// </summary>
        public Device Device(ProtocolType protocol) => new Device("device")
        {
            Protocol = protocol,
            SerialPortSettings = new SerialPortSettings { Port = DevicePort, Speed = 9600 }
        };

        public static DataAcquisitionService Connect(Device device, int retryCount = 3)
        {
            // RetryCount is how many times a request is sent before a read gives up; the
            // spoiled-reply tests set it to trace how many bad replies are tolerated.
            var service = new DataAcquisitionService(device, new ProtocolSettings { RetryCount = retryCount });
            // The service's connection is polled for up to ten seconds, and the test fails if it
            // never reports connected.
            Assert.True(SpinWait.SpinUntil(() => service.IsConnected, 10000));
            return service;
        }

        /// <summary>
        /// A direct connection for tests that drive a protocol class without a service; each is
        /// kept so Dispose can close it.
        /// </summary>
        public SerialPortConnection Connection()
        {
            var connection = new SerialPortConnection();
            connection.Connect(new SerialPortSettings { Port = DevicePort, Speed = 9600 });
            Assert.True(connection.IsConnected);
            connections.Add(connection);
            return connection;
        }

        public void Dispose()
        {
            // Connections and the instrument's port are closed before socat is killed and the
            // folder holding the links is removed.
            connections.ForEach(x => x.Dispose());
            Instrument.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    public class InstrumentTests
    {
        [Fact]
        public void LrCalReadingIsShownInTheDevicesUnitWithItsFlags()
        {
            using var line = new SerialLine("DALNELIO80");
            line.Instrument.Readings[0] = 1.5;
            line.Instrument.UnitCodes[0] = 0;
            line.Instrument.Zero = true;
            line.Instrument.Peak = '-';
            line.Instrument.LowBattery = true;
            var device = line.Device(ProtocolType.DALNELIO80);
            device.PhysicalPrefix = PhysicalPrefix.Kilo;
            using var service = SerialLine.Connect(device);

            var value = (LrCalDataValue)service.GetData(device.Channel, device.Address);

            Assert.True(value.IsValid);
            // The instrument sends 1.5 with unit code 0, and the driver is expected to express it
            // as 150 in kPa because the device asks for the Kilo prefix.
            Assert.Equal(150, value.Value.Value, 6);
            Assert.Equal((PhysicalUnit.Pa, PhysicalPrefix.Kilo), (value.Value.Unit, value.Value.Prefix));
            // The live frame carries 'Z', "p-" and "LB" for these flags, which come back as
            // ZeroStatus, PeakMode.Negative and LowBattery.
            Assert.Equal((true, PeakMode.Negative, true), (value.ZeroStatus, value.PeakMode, value.LowBattery));
        }

        [Fact]
        public void LhmReadingNamesItsUnit()
        {
            using var line = new SerialLine("LHM");
            line.Instrument.Readings[0] = 12.5;
            line.Instrument.UnitName = "kN";
            line.Instrument.Peak = '+';
            var device = line.Device(ProtocolType.LHM);
            device.PhysicalUnit = PhysicalUnit.None;
            using var service = SerialLine.Connect(device);

            var value = (LrCalDataValue)service.GetData(1, 0);

            // With the device unit set to None, the unit comes only from the name "kN" in the LHM
            // frame, split into Newton and the Kilo prefix.
            Assert.Equal((12.5, PhysicalUnit.Newton, PhysicalPrefix.Kilo), (value.Value.Value, value.Value.Unit, value.Value.Prefix));
            Assert.Equal((false, PeakMode.Positive), (value.ZeroStatus, value.PeakMode));
        }

        [Fact]
        public void StoredRecordsAreDownloadedAndDated()
        {
            using var line = new SerialLine("LFC80");
            line.Instrument.IntervalSeconds = 30;
            line.Instrument.UnitCodes[0] = 4;
            line.Instrument.Records.AddRange(new[] { (0, 1.25f), (1, 2.5f), (2, -3.75f) });
            using var service = SerialLine.Connect(line.Device(ProtocolType.LFC80));

            // The download reads the log header, the record count from register L2 and the
            // interval from L8, then fetches each 8-byte record: a 32-bit index followed by a
            // float.
            var records = service.DownloadData(CancellationToken.None);

            Assert.Equal(new[] { 0, 1, 2 }, records.Select(x => x.Index));
            Assert.Equal(new[] { 1.25, 2.5, -3.75 }, records.Select(x => x.Value));
            // Record dates are the header's date plus the interval times the record's position: 0,
            // 30 and 60 seconds after LogDate.
            Assert.Equal(Enumerable.Range(0, 3).Select(i => line.Instrument.LogDate.AddSeconds(30 * i)), records.Select(x => x.Date));
            Assert.All(records, x => Assert.True(x.IsValid && x.Unit == 4));
        }

        [Fact]
        public void OutOfSequenceRecordIsKeptAndMarkedInvalid()
        {
            using var line = new SerialLine("LHM");
            line.Instrument.Records.AddRange(new[] { (0, 1f), (5, 2f), (2, 3f) });
            using var service = SerialLine.Connect(line.Device(ProtocolType.LHM));

            var records = service.DownloadData(CancellationToken.None);

            // The record with index 5 at position 1 breaks the sequence; it stays in the list but
            // is marked invalid, and the record after it is valid again.
            Assert.Equal(new[] { true, false, true }, records.Select(x => x.IsValid));
            // The date follows the position, not the stored index: one default interval of 60
            // seconds after LogDate, not five.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 5, 5), records[1].Date);
        }

        [Fact]
        public void TldmmRefusesToDownload()
        {
            using var line = new SerialLine("TLDMM");
            using var service = SerialLine.Connect(line.Device(ProtocolType.TLDMM));

            Assert.Throws<NotSupportedException>(() => service.DownloadData(CancellationToken.None));
        }

        [Fact]
        public void LrCalRegistersGiveIntervalCountAndRunningState()
        {
            using var line = new SerialLine("TLDMM2");
            line.Instrument.IntervalSeconds = 90;
            line.Instrument.Records.AddRange(Enumerable.Range(0, 42).Select(i => (i, (float)i)));
            line.Instrument.Measuring = true;
            var protocol = new TLDMM2(line.Connection(), new ProtocolSettings());

            // L8 answers 000090 and L2 answers 000042, and the 'R' after the register digit marks
            // measurement running while Measuring is true.
            Assert.Equal(TimeSpan.FromSeconds(90), protocol.GetMeasurementInteval());
            Assert.Equal(42, protocol.GetRecordsCount());
            Assert.True(protocol.IsMeasurementRunning());
            line.Instrument.Measuring = false;
            Assert.False(protocol.IsMeasurementRunning());
            // A register reply with a non-digit among its six value characters is not valid.
            Assert.False(new LrCalValue(System.Text.Encoding.ASCII.GetBytes("L2S00x042\r"), 2).IsValid);
        }

        [Fact]
        public void ScpiMeterGivesTheUnitOfItsFunctionOnBothChannels()
        {
            using var line = new SerialLine("SCPI");
            line.Instrument.Functions[0] = "CURR";
            line.Instrument.Readings[0] = 0.0125;
            line.Instrument.Functions[1] = "VOLT";
            line.Instrument.Readings[1] = -1.5E-3;
            var device = line.Device(ProtocolType.SCPI);
            device.PhysicalUnit = PhysicalUnit.mA;
            using var service = SerialLine.Connect(device);

            // The SCPI driver takes the unit from the function the meter reports, so CURR read as
            // mA turns 0.0125 into 12.5; rounding removes floating-point noise.
            var first = service.GetData(1, 0);
            Assert.Equal((12.5, PhysicalUnit.Milliampere), (Math.Round(first.Value.Value, 9), first.Value.Unit));

            device.PhysicalUnit = PhysicalUnit.None;
            // Loaded units are cleared so the next read asks the meter for its function again
            // instead of reusing the unit cached under the old device setting.
            service.ClearLoadedUnits();
            var second = service.GetData(2, 0);
            Assert.Equal((-0.0015, PhysicalUnit.Voltage), (second.Value.Value, second.Value.Unit));
            Assert.Equal(PhysicalUnit.Current, service.GetData(1, 0).Value.Unit);

            // A reply that never parses is an error, not a zero reading.
            line.Instrument.Readings[0] = double.NaN;
            Assert.Throws<Lanrelia.IO.Embedded.InvalidDataException>(() => service.GetData(1, 0));
        }

        [Fact]
        public void Lpc300GivesUnitCodeAndValue()
        {
            using var line = new SerialLine("LPC300");
            line.Instrument.UnitCodes[0] = 5;
            line.Instrument.Readings[0] = 4.125;
            line.Instrument.UnitCodes[1] = 1;
            line.Instrument.Readings[1] = 21.5;
            var device = line.Device(ProtocolType.LPC300);
            device.PhysicalUnit = PhysicalUnit.Microampere;
            using var service = SerialLine.Connect(device);

            var first = service.GetData(1, 0);
            // The first channel's unit code 5 with the device unit set to Microampere gives 4125
            // from the 4.125 sent.
            Assert.Equal((4125, PhysicalUnit.Microampere), (Math.Round(first.Value.Value, 6), first.Value.Unit));

            var protocol = new LPC300(line.Connection(), new ProtocolSettings());
            // Channel 1 is read before channel 2 on this direct connection, as in the PM111 test.
            protocol.ReadCurrentValue(1, 0, PhysicalUnit.None);
            var second = protocol.ReadCurrentValue(2, 0, PhysicalUnit.F, PhysicalPrefix.None);
            Assert.Equal((70.7, PhysicalUnit.Fahrenheit), (Math.Round(second.Value.Value, 6), second.Value.Unit));

            line.Instrument.UnitCodes[1] = 3;
            protocol.ClearLoadedUnits();
            // Changing the instrument's unit code has effect only after ClearLoadedUnits, since
            // the driver otherwise keeps the unit it loaded earlier.
            Assert.Equal(PhysicalUnit.Percent, protocol.ReadCurrentValue(2, 0, PhysicalUnit.None).Value.Unit);
        }

        [Fact]
        public void Pm111GivesUnitPrefixAndFloat()
        {
            using var line = new SerialLine("PM111");
            line.Instrument.UnitCodes[1] = 0x05;
            line.Instrument.PrefixCodes[1] = 0x0B;
            line.Instrument.Readings[1] = 12.75;
            var device = line.Device(ProtocolType.PM111);
            // The Instrument echoes whatever address the request carries, so address 3 is answered
            // like any other.
            device.Address = 3;
            using var service = SerialLine.Connect(device);

            service.GetData(1, device.Address);
            var value = service.GetData(2, device.Address);

            // Channel 2's float comes from register 0x16, and its unit code 0x05 and prefix code
            // 0x0B are expected as Ampere and Milli.
            Assert.Equal((12.75, PhysicalUnit.Ampere, PhysicalPrefix.Milli), (value.Value.Value, value.Value.Unit, value.Value.Prefix));
        }

        [Fact]
        public void ModbusWriteIsEchoedAndReadBack()
        {
            using var line = new SerialLine("PM111_Battery");
            var connection = line.Connection();
            var protocol = new PM111Battery(connection, new ProtocolSettings());
            var valueItem = new MemoryItem { DataAddress = 0x12, ReadCommand = 0x46, DataType = DataType.Float };

            // The Instrument stores the written bytes under register 0x12 and answers later reads
            // of that register with them, so the value read back is the 7.5 just written.
            Assert.True(protocol.WriteData(7.5f, connection, valueItem, 1));
            Assert.Equal(7.5, protocol.ReadCurrentValue(1, 1).Value.Value);
        }

        [Fact]
        public void SpoiledRepliesAreRetriedAndInTheEndGiveNoValue()
        {
            using var line = new SerialLine("DALNELIO80");
            line.Instrument.Readings[0] = 2;
            var device = line.Device(ProtocolType.DALNELIO80);
            using var service = SerialLine.Connect(device, retryCount: 3);

            line.Instrument.CorruptReplies = 2;
            // With three tries, two spoiled replies still leave a clean third one, so the read
            // succeeds.
            Assert.Equal(200000, service.GetData(1, 0).Value.Value, 6);

            line.Instrument.CorruptReplies = 3;
            // Three spoiled replies use up all three tries, and the text protocol then gives null
            // rather than throwing.
            Assert.Null(service.GetData(1, 0));
        }

        [Fact]
        public void ModbusReplyWithWrongCrcIsRetried()
        {
            using var line = new SerialLine("PM111");
            line.Instrument.Readings[0] = 3.5;
            line.Instrument.UnitCodes[0] = 0x12;
            using var service = SerialLine.Connect(line.Device(ProtocolType.PM111), retryCount: 2);

            line.Instrument.CorruptReplies = 1;
            // The single reply whose CRC is spoiled is rejected and the second try gets a clean
            // one.
            var value = service.GetData(1, 0);
            Assert.Equal((3.5, PhysicalUnit.Hertz), (value.Value.Value, value.Value.Unit));

            service.ClearLoadedUnits();
            line.Instrument.CorruptReplies = 6;
            // Unlike the text protocols, a Modbus read whose replies stay spoiled ends in
            // InvalidDataException rather than null.
            Assert.Throws<Lanrelia.IO.Embedded.InvalidDataException>(() => service.GetData(1, 0));
        }

        [Fact]
        public void DeviceThatNeverConnectedRaisesNotConnected()
        {
            using var service = new DataAcquisitionService(new Device("unplugged") { Protocol = ProtocolType.LFC80 }, new ProtocolSettings());

            Assert.False(service.IsConnected);
            // A device with a protocol but no serial settings never connects, and reading from it
            // throws NotConnectedException.
            Assert.Throws<NotConnectedException>(() => service.GetData(1, 0));
            // A device with no protocol set gives null from GetData instead of throwing.
            Assert.Null(new DataAcquisitionService(new Device("none"), new ProtocolSettings()).GetData(1, 0));
        }

        [Fact]
        public void TwoDevicesShareOnePort()
        {
            using var line = new SerialLine("TLDMM");
            line.Instrument.Readings[0] = 0.25;
            line.Instrument.UnitCodes[0] = 3;
            var first = line.Device(ProtocolType.TLDMM);
            var second = line.Device(ProtocolType.TLDMM);
            second.PhysicalUnit = PhysicalUnit.Volt;
            using var firstService = SerialLine.Connect(first);
            using var secondService = SerialLine.Connect(second);

            // The pool holds a single allocation for the port however many services open it.
            Assert.Single(SerialPortPool.Instance.Allocated, x => x.Port == line.DevicePort);
            Assert.Equal((0.25, PhysicalUnit.Millivolt), (firstService.GetData(1, 0).Value.Value, firstService.GetData(1, 0).Value.Unit));
            // The same 0.25 mV reading is shown in volts for the second device: 0.25 × 0.001 =
            // 0.00025.
            Assert.Equal(0.00025, secondService.GetData(1, 0).Value.Value, 12);
            firstService.Dispose();
            // Disposing one service leaves the shared port open for the other.
            Assert.Equal(0.00025, secondService.GetData(1, 0).Value.Value, 12);
            secondService.Dispose();

            // Connecting again hands the port held before back to the pool.
            var connection = line.Connection();
            // Connecting a connection that already holds the port returns that port to the pool
            // first; after Dispose the pool holds nothing for it.
            connection.Connect(new SerialPortSettings { Port = line.DevicePort, Speed = 9600 });
            connection.Dispose();
            Assert.DoesNotContain(SerialPortPool.Instance.Allocated, x => x.Port == line.DevicePort);
        }
    }
}
