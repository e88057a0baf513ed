/*
 * Adapts the Modbus base class to one device by supplying what to read and how to decode it. It
 * gives two float value items, two char items each for unit and coefficient, and tables from
 * integer codes to PhysicalUnit and PhysicalPrefix. Its only code of its own is the constructor,
 * which passes connection and settings straight to the base.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using System.Collections.Generic;

namespace Lanrelia.IO.Embedded.Protocols
{
    public class PM111 : Modbus
    {
        /// <summary>
        /// Both value items use read command 0x46 with addresses four apart; the unit and
        /// coefficient items below use 0x44.
        /// </summary>
        protected override MemoryItem[] ValueItem { get; } = { new MemoryItem() { DataAddress = 0x12, ReadCommand = 0x46, DataType = DataType.Float }, new MemoryItem() { DataAddress = 0x16, ReadCommand = 0x46, DataType = DataType.Float } };
        protected override MemoryItem[] UnitItem { get; } = { new MemoryItem() { DataAddress = 0x38D5, ReadCommand = 0x44, DataType = DataType.Char }, new MemoryItem() { DataAddress = 0x38D7, ReadCommand = 0x44, DataType = DataType.Char } };
        /// <summary>
        /// Each coefficient address sits one below the unit address at the same array index: 0x38D4
        /// under 0x38D5, 0x38D6 under 0x38D7.
        /// </summary>
        protected override MemoryItem[] UnitCoefficient { get; } = { new MemoryItem() { DataAddress = 0x38D4, ReadCommand = 0x44, DataType = DataType.Char }, new MemoryItem() { DataAddress = 0x38D6, ReadCommand = 0x44, DataType = DataType.Char } };

        /// <summary>
        /// Codes run without gaps from 0x00 to 0x15; 0x03 and 0x0C both give Coulomb, so the table
        /// can't be inverted to one code per unit.
        /// </summary>
        protected override IDictionary<int, PhysicalUnit> UnitsNames { get; } = new Dictionary<int, PhysicalUnit>
        {
            {0x00, PhysicalUnit.Bel},
            {0x01, PhysicalUnit.Byte},
            {0x02, PhysicalUnit.Celsius},
            {0x03, PhysicalUnit.Coulomb},
            {0x04, PhysicalUnit.Percent},
            {0x05, PhysicalUnit.Ampere},
            {0x06, PhysicalUnit.RidersAmpere},
            {0x07, PhysicalUnit.WinchsterDrives},
            {0x08, PhysicalUnit.WinchsterTracks},
            {0x09, PhysicalUnit.WinchsterSectors},
            {0x0A, PhysicalUnit.Candela},
            {0x0B, PhysicalUnit.MeterSquared},
            {0x0C, PhysicalUnit.Coulomb},
            {0x0D, PhysicalUnit.Steradian},
            {0x0E, PhysicalUnit.Farad},
            {0x0F, PhysicalUnit.Joule},
            {0x10, PhysicalUnit.Henry},
            {0x11, PhysicalUnit.Decibel},
            {0x12, PhysicalUnit.Hertz},
            {0x13, PhysicalUnit.JoulePerKelvin},
            {0x14, PhysicalUnit.JoulePerKilogramKelvin},
            {0x15, PhysicalUnit.Nits }
        };

        /// <summary>
        /// Codes 0x01 to 0x08 step up from deca to exa and 0x09 to 0x10 step down from deci to
        /// atto; 0x00 means no prefix.
        /// </summary>
        protected override IDictionary<int, PhysicalPrefix> PrefixNames { get; } = new Dictionary<int, PhysicalPrefix>
        {
            {0x00, PhysicalPrefix.None},
            {0x01, PhysicalPrefix.Deca},
            {0x02, PhysicalPrefix.Hecto},
            {0x03, PhysicalPrefix.Kilo},
            {0x04, PhysicalPrefix.Mega},
            {0x05, PhysicalPrefix.Giga},
            {0x06, PhysicalPrefix.Tera},
            {0x07, PhysicalPrefix.Peta},
            {0x08, PhysicalPrefix.Exa},
            {0x09, PhysicalPrefix.Deci},
            {0x0A, PhysicalPrefix.Centi},
            {0x0B, PhysicalPrefix.Milli},
            {0x0C, PhysicalPrefix.Micro},
            {0x0D, PhysicalPrefix.Nano},
            {0x0E, PhysicalPrefix.Pico},
            {0x0F, PhysicalPrefix.Femto},
            {0x10, PhysicalPrefix.Atto }
        };

        public PM111(IConnection connection, ProtocolSettings settings) : base(connection, settings) { }
    }
}
