/*
 * Reads measurements from a two-channel SCPI instrument. ReadCurrentValue asks which function a
 * channel measures, maps the reply to a physical unit through UnitsNames and caches it, then
 * queries the channel's value and wraps number, unit and prefixes in a ScpiDataValue. Every query
 * goes through GetData, which takes a lock keyed by the connection id, frames the command with
 * ConstructMessage, and repeats write and read until the parser accepts a reply. ClearLoadedUnits
 * drops the cached units so the next read asks again.
 */
using Lanrelia.Infrastructure;
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using Lanrelia.IO.Embedded.Protocols.SCPI;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Lanrelia.IO.Embedded.Protocols
{
    public class Scpi : ProtocolBase
    {
        /// <summary>
        /// Static, so every Scpi instance shares it; entries are keyed by connection.Id.
        /// </summary>
        private static QueuedMultiLock queuedLock = new QueuedMultiLock();

        /// <summary>
        /// Keys must equal the trimmed SENS:FUNC reply exactly, case included; AC and DC+AC
        /// variants map to the same unit.
        /// </summary>
        public static IDictionary<string, PhysicalUnit> UnitsNames { get; } = new Dictionary<string, PhysicalUnit>()
        {
            {"VOLT", PhysicalUnit.Voltage },
            {"VOLT:AC", PhysicalUnit.Voltage },
            {"VOLT:DCAC", PhysicalUnit.Voltage },
            {"CURR", PhysicalUnit.Current },
            {"CURR:AC", PhysicalUnit.Current },
            {"CURR:DCAC", PhysicalUnit.Current },
            {"RES", PhysicalUnit.Resistance},
            {"FREQ", PhysicalUnit.Hertz },
            {"CAP", PhysicalUnit.Capacitance },
            {"NON", PhysicalUnit.None }
        };

        /// <summary>
        /// Indexed by channel minus one, so channel 1 uses slot 0.
        /// </summary>
        PhysicalUnit[] physicalUnit = new PhysicalUnit[2];
        /// <summary>
        /// One value shared by both channels; the shown code only sets it to None.
        /// </summary>
        PhysicalPrefix physicalPrefix;
        public Scpi(IConnection connection, ProtocolSettings settings) : base(connection, settings)
        {
            
        }

        public override void ClearLoadedUnits()
        {
            base.ClearLoadedUnits();
            // A fresh array makes both channels query their function again on the next read.
            physicalUnit = new PhysicalUnit[2];
        }

        public override IProtocolData ReadCurrentValue(int channel, int address, PhysicalUnit targetUnit = PhysicalUnit.Unknown, PhysicalPrefix targetPrefix = PhysicalPrefix.None)
        {
            if (channel < 1 || channel > 2)
            {
                throw new ArgumentOutOfRangeException("channel must be between 1 and 2");
            }
            // Each channel's function is queried once and cached until ClearLoadedUnits resets it.
            // An unrecognised reply leaves Unknown, so the next read queries again.
            if (physicalUnit[channel - 1] == PhysicalUnit.Unknown)
            {
                var unitString = GetData<string> ($"SENS:FUNC{channel}?", data => Encoding.ASCII.GetString(data)).Trim();

                if (UnitsNames.ContainsKey(unitString))
                {
                    physicalUnit[channel - 1] = UnitsNames[unitString];
                }

                physicalPrefix = PhysicalPrefix.None;
            }

            // Float style with invariant culture parses a reply such as "+1.234E-03" as 0.001234
            // whatever the local decimal separator.
            return new ScpiDataValue(GetData<decimal> ($"VAL{channel}?", data => decimal.Parse (Encoding.ASCII.GetString (data), NumberStyles.Float, CultureInfo.InvariantCulture)), physicalUnit[channel - 1], physicalPrefix, targetUnit, targetPrefix);
        }

        /// <summary>
        /// The default 13 matches the '\r' that ConstructMessage appends. Throws
        /// InvalidDataException when no attempt gives a reply the parser reads.
        /// </summary>
        protected T GetData<T>(string command, Func<byte[], T> func, byte endOfLineSymbol = 13)
        {
            try
            {
                queuedLock.Enter(connection.Id);

                // This exception passes to the caller, and the finally block still releases the
                // lock.
                if (!connection.IsConnected)
                {
                    throw new NotConnectedException();
                }

                var message = ConstructMessage(command);

                // Each failed parse resends the whole command; with RetryCount zero or below
                // nothing is sent and InvalidDataException follows.
                for (int i = 0; i < settings.RetryCount; ++i)
                {
                    connection.WriteData(message);
                    var data = connection.ReadLine(endOfLineSymbol);
                    try
                    {
                        return func(data);
                    }
                    catch
                    {

                    }
                }
            }
            finally
            {
                queuedLock.Exit(connection.Id);
            }
            // Reached only when every attempt failed to parse.
            throw new InvalidDataException();
        }

        protected virtual byte[] ConstructMessage(string command)
        {
            char endChar = '\r';
            string msg = $"{command}{endChar}";
            return Encoding.ASCII.GetBytes(msg);
        }
    }
}
