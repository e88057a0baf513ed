/*
 * Converts between the raw bytes of one device memory item and a .NET value. The item's DataType
 * picks the layout: one overload decodes a reply payload, and the other encodes a value for a
 * write request.
 */
using System;
using System.Reactive.Linq;
using System.Text;

namespace Lanrelia.IO.Embedded
{
    public static class DataParser
    {
        /// <summary>
        /// Decodes from index 0 with BitConverter in the host's byte order, and empty input gives
        /// null. For an Int item on a little-endian host, bytes 34 12 give 0x1234, which is 4660.
        /// Int and Short both yield a 16-bit value, and Long yields a 32-bit one.
        /// </summary>
        public static object ParseData(byte[] data, MemoryItem item)
        {
            if (data.Length > 0)
            {
                switch (item.DataType)
                {
                    case DataType.Char:
                        return (int)data[0];
                    case DataType.Float:
                        return BitConverter.ToSingle(data, 0);
                    case DataType.Int:
                        return BitConverter.ToInt16(data, 0);
                    case DataType.Long:
                        return BitConverter.ToInt32(data, 0);
                    case DataType.Short:
                        return BitConverter.ToInt16(data, 0);
                    case DataType.String:
                        return Encoding.ASCII.GetString(data);
                    default:
                        return null;
                }
            }

            return null;
        }

        /// <summary>
        /// The value must be boxed as the exact type each case casts to: int for Char and Long,
        /// short for Int and Short. Any other boxed type throws a cast exception. A null value or
        /// an unlisted type gives null.
        /// </summary>
        public static byte[] ParseData(object value, MemoryItem item)
        {
            if(value != null)
            {
                switch (item.DataType)
                {
                    case DataType.Char:
                        // Keeps only the low byte: 200 is sent as C8.
                        return new byte[] { (byte)(int)value };
                    case DataType.Float:
                        return BitConverter.GetBytes((float)value); 
                    case DataType.Int:
                        return BitConverter.GetBytes((Int16)value);
                    case DataType.Long:
                        return BitConverter.GetBytes((Int32)value);
                    case DataType.Short:
                        return BitConverter.GetBytes((Int16)value);
                    case DataType.String:
                        return Encoding.ASCII.GetBytes((string)value);
                }
            }

            return null;
        }
    }
}
