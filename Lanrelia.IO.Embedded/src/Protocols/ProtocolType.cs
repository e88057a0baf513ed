/*
 * Names the device protocols; None is the default zero value of this enum.
 */
namespace Lanrelia.IO.Embedded.Protocols
{
    public enum ProtocolType
    {
        None,
        SCPI,
        PM111,
        PM111_Battery,
        DALNELIO80,
        LFC80,
        LHM,
        TLDMM,
        TLDMM2,
        LPC300
    }
}
