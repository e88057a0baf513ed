/*
 * Adapts the shared LrCal protocol to LFC80 torque devices in the same shape as the pressure
 * variant: a protocol-type tag, a numeric unit-code table, and a GetRecords that reads a
 * fixed-length header and passes it to DownloadData.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using System.Collections.Generic;
using System.Threading;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    /// <summary>
    /// Codes 0 to 8 are the only unit entries, so a header digit of 9 has no mapping in
    /// UnitsMapping.
    /// </summary>
    public class LFC80 : LrCal
    {
        /// <summary>
        /// Only ProtocolType.LFC80 differs from the other constructors; connection and settings
        /// pass through as given.
        /// </summary>
        public LFC80(IConnection connection, ProtocolSettings settings) : base(connection, settings, ProtocolType.LFC80)
        {
        }

        /// <summary>
        /// Torque unit codes taken from the single unit digit in the LFC80 header.
        /// </summary>
        public override IDictionary<int, (PhysicalUnit, PhysicalPrefix)> UnitsMapping { get; protected set; } = new Dictionary<int, (PhysicalUnit, PhysicalPrefix)>
        {
            { 0, (PhysicalUnit.NewtonMeter, PhysicalPrefix.Base) },
            { 1, (PhysicalUnit.NewtonMeter, PhysicalPrefix.Deca)},
            { 2, (PhysicalUnit.KilogramForceCentimeter, PhysicalPrefix.Base)},
            { 3, (PhysicalUnit.OunceForceInch, PhysicalPrefix.Base)},
            { 4, (PhysicalUnit.KilogramForceMeter, PhysicalPrefix.Base)},
            { 5, (PhysicalUnit.NewtonMeter, PhysicalPrefix.Kilo)},
            { 6, (PhysicalUnit.NewtonCentimeter, PhysicalPrefix.Base)},
            { 7, (PhysicalUnit.PoundForceInch, PhysicalPrefix.Base)},
            { 8, (PhysicalUnit.PoundForceFoot, PhysicalPrefix.Base)}
        };

        public override List<LrCalRecord> GetRecords(CancellationToken cancellationToken, int maxRetryCount)
        {
            // 26 is the LFC80 header length and must match ParseLfc80.
            var header = GetLogHeader(26);
            // The token and retry limit go only to DownloadData; the header read takes just its
            // length.
            return DownloadData(header, maxRetryCount, cancellationToken);
        }
    }
}
