/*
 * Adapts the shared LrCal protocol to DALNELIO80 pressure devices. The constructor tags the base
 * with the protocol type, and a table turns numeric unit codes from the log header into a unit and
 * prefix. GetRecords fetches a fixed-length log header and hands it to the base download routine.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using System.Collections.Generic;
using System.Threading;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    public class DALNELIO80 : LrCal
    {
        /// <summary>
        /// Adds nothing of its own; the ProtocolType value is the only device-specific input given
        /// to the base.
        /// </summary>
        public DALNELIO80(IConnection connection, ProtocolSettings settings) : base(connection, settings, ProtocolType.DALNELIO80)
        {
        }

        /// <summary>
        /// Pressure unit codes as they appear in the DALNELIO80 log header's two-digit unit field.
        /// </summary>
        public override IDictionary<int, (PhysicalUnit, PhysicalPrefix)> UnitsMapping { get; protected set; } = new Dictionary<int, (PhysicalUnit, PhysicalPrefix)>
        {
            { 0, (PhysicalUnit.Bar, PhysicalPrefix.Base) },
            { 1, (PhysicalUnit.Bar, PhysicalPrefix.Milli) },
            { 2, (PhysicalUnit.Psi, PhysicalPrefix.Base) },
            { 3, (PhysicalUnit.Pascal, PhysicalPrefix.Mega) },
            { 4, (PhysicalUnit.Pascal, PhysicalPrefix.Kilo) },
            { 5, (PhysicalUnit.KilogramPerSquareCentimeter, PhysicalPrefix.Base) },
            { 6, (PhysicalUnit.MeterOfMercury, PhysicalPrefix.Base) },
            { 7, (PhysicalUnit.MeterOfMercury, PhysicalPrefix.Milli) },
            { 8, (PhysicalUnit.MeterOfWater, PhysicalPrefix.Milli) },
            { 9, (PhysicalUnit.MeterOfWater, PhysicalPrefix.Base) }
        };

        public override List<LrCalRecord> GetRecords(CancellationToken cancellationToken, int maxRetryCount)
        {
            // 19 is the DALNELIO80 log header length, which must equal the length checked in
            // ParseDalnelio80.
            var header = GetLogHeader(19);
            // Arguments reach DownloadData as header, retry limit, then token; GetLogHeader itself
            // receives neither the token nor the retry limit.
            return DownloadData(header, maxRetryCount, cancellationToken);
        }
    }
}
