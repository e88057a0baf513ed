/*
 * Exception subclass with only a parameterless constructor, so it carries no message.
 */
using System;

namespace Lanrelia.IO.Embedded.Protocols
{
    public class NotConnectedException : Exception
    {
        public NotConnectedException()
        {
        }
    }
}
