/*
 * Describes one device memory location to poll: a command byte, an address and a data type whose
 * byte size shapes the request and reply frames.
 */
using System;

namespace Lanrelia.IO.Embedded
{
    public class MemoryItem
    {
        public int ReadCommand { get; set; }
        public int DataAddress { get; set; }
        public DataType DataType { get; set; }
        /// <summary>
        /// Recomputed on each read from DataType. String takes 19 bytes, and an unlisted type takes
        /// 1.
        /// </summary>
        public int Size => GetSizeFromDataType(DataType);

        private int GetSizeFromDataType(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.Char:
                    return 1;
                case DataType.Float:
                    return 4;
                case DataType.Int:
                    return 2;
                case DataType.Short:
                    return 2;
                case DataType.Long:
                    return 4;
                case DataType.String:
                    return 19;
                default:
                    return 1;
            }
        }
    }
}
