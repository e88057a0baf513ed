/*
 * Adapts the shared LrCal protocol to LHM devices, whose replies name their unit as text. A string
 * table maps each accepted spelling to a unit and prefix, and both ReadValue overrides decode a
 * 21-byte reply into an LrCalDataValue through that table. Record download follows the same
 * pattern as the numeric-code variants, reading a 38-byte log header and handing it to the base
 * DownloadData together with the retry limit and cancellation token.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using System.Collections.Generic;
using System.Threading;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    /// <summary>
    /// Worked lookups: "kNm" resolves to NewtonMeter with a Kilo prefix and "kg" to Gram with Kilo,
    /// so scale is carried by the prefix; "KNM" or "Kg" find nothing because keys match only in
    /// their listed case. This class overrides UnitsNames but not UnitsMapping.
    /// </summary>
    public class LHM : LrCal
    {
        /// <summary>
        /// Passes connection and settings straight to the base; ProtocolType.LHM is the only
        /// device-specific input.
        /// </summary>
        public LHM(IConnection connection, ProtocolSettings settings) : base(connection, settings, ProtocolType.LHM)
        {
        }

        /// <summary>
        /// LHM replies name their unit as text, so lookup is by exact, case-sensitive string. Any
        /// spelling not listed here has no mapping.
        /// </summary>
        public override IDictionary<string, (PhysicalUnit, PhysicalPrefix)> UnitsNames { get; protected set; } = new Dictionary<string, (PhysicalUnit, PhysicalPrefix)>
        {
            { "bar", (unit: PhysicalUnit.Bar, prefix: PhysicalPrefix.Base)},
            { "mbar", (unit: PhysicalUnit.Bar, prefix: PhysicalPrefix.Milli)},
            { "psi", (unit: PhysicalUnit.Psi, prefix: PhysicalPrefix.Base)},
            { "MPa", (unit: PhysicalUnit.Pascal, prefix: PhysicalPrefix.Mega)},
            { "kPa", (unit: PhysicalUnit.Pascal, prefix: PhysicalPrefix.Kilo)},
            { "Pa", (unit: PhysicalUnit.Pascal, prefix: PhysicalPrefix.Base)},
            { "mH2O", (unit: PhysicalUnit.MeterOfWater, prefix: PhysicalPrefix.Base)},
            { "inH2O", (unit: PhysicalUnit.InchOfWater, prefix: PhysicalPrefix.Base)},
            { "kg/cm2", (unit: PhysicalUnit.KilogramPerSquareCentimeter, prefix: PhysicalPrefix.Base)},
            { "mmHg", (unit: PhysicalUnit.MeterOfMercury, prefix: PhysicalPrefix.Milli)},
            { "cmHg", (unit: PhysicalUnit.MeterOfMercury, prefix: PhysicalPrefix.Centi)},
            { "inHg", (unit: PhysicalUnit.InchOfMercury, prefix: PhysicalPrefix.Base)},
            { "atm", (unit: PhysicalUnit.Atmosphere, prefix: PhysicalPrefix.Base)},
            { "mHg", (unit: PhysicalUnit.MeterOfMercury, prefix: PhysicalPrefix.Base)},
            { "mmH2O", (unit: PhysicalUnit.MeterOfWater, prefix: PhysicalPrefix.Milli)},
            { "kg", (unit: PhysicalUnit.Gram, prefix: PhysicalPrefix.Kilo)},
            { "t", (unit: PhysicalUnit.Tonne, prefix: PhysicalPrefix.Base)},
            { "g", (unit: PhysicalUnit.Gram, prefix: PhysicalPrefix.Base)},
            { "N", (unit: PhysicalUnit.Newton, prefix: PhysicalPrefix.Base)},
            { "daN", (unit: PhysicalUnit.Newton, prefix: PhysicalPrefix.Deca)},
            { "kN", (unit: PhysicalUnit.Newton, prefix: PhysicalPrefix.Kilo)},
            { "MN", (unit: PhysicalUnit.Newton, prefix: PhysicalPrefix.Mega)},
            { "Lb", (unit: PhysicalUnit.Pound, prefix: PhysicalPrefix.Base)},
            { "Klb", (unit: PhysicalUnit.Pound, prefix: PhysicalPrefix.Kilo)},
            { "Nm", (unit: PhysicalUnit.NewtonMeter, prefix: PhysicalPrefix.Base)},
            { "Nmm", (unit: PhysicalUnit.NewtonMillimeter, prefix: PhysicalPrefix.Base)},
            { "Kgm", (unit: PhysicalUnit.KilogramForceMeter, prefix: PhysicalPrefix.Base)},
            { "kNm", (unit: PhysicalUnit.NewtonMeter, prefix: PhysicalPrefix.Kilo)},
            { "ln-lbf", (unit: PhysicalUnit.InchPoundForce, prefix: PhysicalPrefix.Base)},
            { "ft-lbf", (unit: PhysicalUnit.FootPoundForce, prefix: PhysicalPrefix.Base)},
            { "gcm", (unit: PhysicalUnit.GramForceCentimeter, prefix: PhysicalPrefix.Base)},
            { "kgmm", (unit: PhysicalUnit.GramForceMillimeter, prefix: PhysicalPrefix.Kilo)}
        };

        /// <summary>
        /// LHM value replies are 21 bytes long, and units are resolved through UnitsNames rather
        /// than numeric codes.
        /// </summary>
        protected override LrCalDataValue ReadValue(string command, PhysicalUnit targetUnit, PhysicalPrefix targetPrefix) => GetData(command, 21, x => new LrCalDataValue(x, UnitsNames, targetUnit, targetPrefix));

        /// <summary>
        /// Shares the 21-byte length and the UnitsNames table with the overload above, but sends no
        /// command string and accepts only an optional unit override, which defaults to
        /// PhysicalUnit.None, instead of a target unit and prefix.
        /// </summary>
        protected override LrCalDataValue ReadValue(PhysicalUnit @override = PhysicalUnit.None) => GetData(21, x => new LrCalDataValue(x, UnitsNames, @override));

        /// <summary>
        /// Each variant passes its own header length (19, 26, 38 here); the record download itself
        /// is inherited unchanged.
        /// </summary>
        public override List<LrCalRecord> GetRecords(CancellationToken cancellationToken, int maxRetryCount)
        {
            // 38 is the LHM header length and must match ParseLhm.
            var header = GetLogHeader(38);
            // The token and retry limit are used only by DownloadData; the header read before it
            // takes just the length.
            return DownloadData(header, maxRetryCount, cancellationToken);
        }
    }
}
