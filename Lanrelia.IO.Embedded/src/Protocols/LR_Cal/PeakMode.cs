/*
 * Chooses which peaks to track: none, which is the default zero value, positive or negative.
 */
namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    public enum PeakMode
    {
        None,
        Positive,
        Negative
    }
}
