/*
 * Exposes only a validity flag, the same member IProtocolData declares.
 */
namespace Lanrelia.IO.Embedded.Protocols
{
    public interface IValid
    {
        bool IsValid { get; }
    }
}
