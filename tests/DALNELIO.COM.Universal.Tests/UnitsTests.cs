/*
 * Checks unit handling from the Lanrelia libraries: parsing of LR_Cal live frames into a value
 * with status flags, conversion within one physical quantity, the quantity each unit belongs to,
 * the Modbus CRC-16 and the queue order of QueuedMultiLock. A frame carries a unit code that
 * pressureCodes turns into a unit and prefix, and an optional target unit converts the parsed
 * value.
 */
using Lanrelia.Infrastructure;
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Crc;
using Lanrelia.IO.Embedded.Protocols.LR_Cal;
using Lanrelia.IO.Embedded.Units;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DALNELIO.COM.Universal.Tests
{
    public class UnitsTests
    {
        /// <summary>
        /// Unit codes the frames below refer to: code 0 is bar and code 1 is millibar.
        /// </summary>
        private static readonly Dictionary<int, (PhysicalUnit, PhysicalPrefix)> pressureCodes =
            new Dictionary<int, (PhysicalUnit, PhysicalPrefix)> { { 0, (PhysicalUnit.Bar, PhysicalPrefix.Base) }, { 1, (PhysicalUnit.Bar, PhysicalPrefix.Milli) } };

        [Fact]
        public void LiveFrameIsConvertedToTheDevicesUnit()
        {
            var frame = Encoding.ASCII.GetBytes("  1.500 0 Z p+ LB \r");

            // The frame's code 0 gives 1.500 bar, converted to kilopascal: 1.5 bar is 150000 Pa,
            // so 150 kPa.
            var value = new LrCalDataValue(frame, pressureCodes, PhysicalUnit.Pa, PhysicalPrefix.Kilo);

            Assert.True(value.IsValid);
            // The requested Pa and Kilo come back as Pascal and k.
            Assert.Equal((PhysicalUnit.Pascal, PhysicalPrefix.k), (value.Value.Unit, value.Value.Prefix));
            Assert.Equal(150, value.Value.Value, 9);
            Assert.Equal((true, PeakMode.Positive, true), (value.ZeroStatus, value.PeakMode, value.LowBattery));
        }

        [Fact]
        public void LiveFrameFlagsAndBrokenFrames()
        {
            // No target unit is given, so the value stays in the frame's unit, code 1, millibar.
            var negativePeak = new LrCalDataValue(Encoding.ASCII.GetBytes(" -250.0 1   p-    \r"), pressureCodes);
            Assert.Equal((-250, PhysicalUnit.Bar, PhysicalPrefix.Milli), (negativePeak.Value.Value, negativePeak.Value.Unit, negativePeak.Value.Prefix));
            Assert.Equal((false, PeakMode.Negative, false), (negativePeak.ZeroStatus, negativePeak.PeakMode, negativePeak.LowBattery));

            // The same text as the first frame without the closing carriage return; it is rejected
            // and the value falls back to 0 with no unit.
            var broken = new LrCalDataValue(Encoding.ASCII.GetBytes("  1.500 0 Z p+ LB"), pressureCodes, PhysicalUnit.Pa);
            Assert.False(broken.IsValid);
            Assert.Equal((0, PhysicalUnit.None), (broken.Value.Value, broken.Value.Unit));
        }

        [Fact]
        public void ConverterConvertsWithinOneQuantityOnly()
        {
            // 250 mbar is 0.25 bar, which is 25000 Pa, so 25 kPa.
            Assert.Equal(25, Converter.Convert(new PhysicalQuantity(250, PhysicalUnit.Bar, PhysicalPrefix.m), PhysicalUnit.Pascal, PhysicalPrefix.Kilo).Value, 9);
            // 25 °C converts as 25 × 9/5 + 32 = 77 °F.
            Assert.Equal(77, Converter.Convert(new PhysicalQuantity(25, PhysicalUnit.Celsius, PhysicalPrefix.None), PhysicalUnit.F, PhysicalPrefix.None).Value, 9);
            Assert.Equal(1.5, Converter.Convert(new PhysicalQuantity(1500, PhysicalUnit.mV, PhysicalPrefix.None), PhysicalUnit.V, PhysicalPrefix.None).Value, 9);
            // Even with the Unknown and Null prefixes, 500 µA comes out as 0.5 mA.
            Assert.Equal(0.5, Converter.Convert(new PhysicalQuantity(500, PhysicalUnit.Microampere, PhysicalPrefix.Unknown), PhysicalUnit.mA, PhysicalPrefix.Null).Value, 9);

            var voltage = new PhysicalQuantity(3, PhysicalUnit.Voltage, PhysicalPrefix.None);
            // Converting to a unit of another quantity, to None or to Unknown returns the same
            // instance unchanged.
            Assert.Same(voltage, Converter.Convert(voltage, PhysicalUnit.Pa, PhysicalPrefix.None));
            Assert.Same(voltage, Converter.Convert(voltage, PhysicalUnit.None, PhysicalPrefix.k));
            Assert.Same(voltage, Converter.Convert(voltage, PhysicalUnit.Unknown, PhysicalPrefix.k));
        }

        [Fact]
        public void UnitsKnowTheirQuantity()
        {
            Assert.Equal(PhysicalValue.Pressure, PhysicalUnit.Psi.ToQuantity());
            Assert.Equal(PhysicalValue.Temperature, PhysicalUnit.Celsius.ToQuantity());
            Assert.Equal(PhysicalValue.NotAssigned, PhysicalUnit.None.ToQuantity());
            Assert.Equal(PhysicalValue.NotAssigned, PhysicalUnit.NewtonMeter.ToQuantity());
            // Unknown is the enum's zero value, since default gives it.
            Assert.Equal(PhysicalUnit.Unknown, default(PhysicalUnit));
        }

        [Fact]
        public void ModbusCrcMatchesTheStandardCheckValue()
        {
            var request = new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0x00, 0x00 };

            // Only the first 6 bytes are summed, so the two trailing zero bytes do not affect the
            // result.
            Assert.Equal(0xCDC5, Crc16.ModbusCRC(request, 6));
            // The nine ASCII digits give the check value the test name refers to.
            Assert.Equal(0x4B37, Crc16.ModbusCRC(Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void QueuedLockServesOneCallerAtATimeInOrder()
        {
            var queuedLock = new QueuedMultiLock();
            var order = new List<int>();
            // The main thread holds the lock for the null key, so every waiter below blocks.
            queuedLock.Enter(null);

            // Waiters are numbered 1 to 3 and are expected to enter in that order.
            var waiters = Enumerable.Range(1, 3).Select(i =>
            {
                var thread = new Thread(() =>
                {
                    queuedLock.Enter(null);
                    lock (order) order.Add(i);
                    queuedLock.Exit(null);
                });
                thread.Start();
                // Each waiter is queued before the next one starts.
                Assert.True(SpinWait.SpinUntil(() => thread.ThreadState == ThreadState.WaitSleepJoin, 5000));
                return thread;
            }).ToArray();

            // A different key is not held, so this caller gets through while the null key is still
            // taken.
            var other = Task.Run(() => { queuedLock.Enter("other key"); queuedLock.Exit("other key"); });
            Assert.True(other.Wait(5000));
            // No waiter has entered yet.
            Assert.Empty(order);

            // Releasing the null key lets the waiters in one at a time, in the order they queued.
            queuedLock.Exit(null);
            Assert.All(waiters, x => Assert.True(x.Join(5000)));
            Assert.Equal(new[] { 1, 2, 3 }, order);
        }
    }
}
