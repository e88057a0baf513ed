/*
 * Settings object whose RetryCount starts at 5 and can be changed afterwards.
 */
namespace Lanrelia.IO.Embedded.Protocols
{
    public class ProtocolSettings
    {
        public int RetryCount { get; set; }

        public ProtocolSettings()
        {
            RetryCount = 5;
        }
    }
}
