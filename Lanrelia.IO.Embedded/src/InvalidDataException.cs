/*
 * An exception with no message or data of its own.
 */
using System;

namespace Lanrelia.IO.Embedded
{
    public class InvalidDataException : Exception
    {
        public InvalidDataException() : base() { }
    }
}
