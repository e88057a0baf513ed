namespace Lanrelia.Infrastructure.Units
{
    /// <summary>
    /// Decimal prefixes, each valued at its power of ten. None is the default; Unknown and Null
    /// count as no prefix.
    /// </summary>
    public enum PhysicalPrefix
    {
        None = 0,
        Base = 0,
        Unit = 0,
        Atto = -18,
        Femto = -15,
        Pico = -12,
        p = Pico,
        Nano = -9,
        n = Nano,
        Micro = -6,
        µ = Micro,
        Milli = -3,
        m = Milli,
        Centi = -2,
        c = Centi,
        Deci = -1,
        Deca = 1,
        Hecto = 2,
        h = Hecto,
        Kilo = 3,
        k = Kilo,
        Mega = 6,
        M = Mega,
        Giga = 9,
        G = Giga,
        Tera = 12,
        Peta = 15,
        Exa = 18,
        Unknown = 100,
        Null = 101
    }
}
