/*
 * Tells automatic logging from manual logging; Automatic is the default zero value.
 */
namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    public enum LogType
    {
        Automatic,
        Manual
    }
}
