/*
 * Raw byte link that reads a fixed count or one line, and writes bytes.
 */
namespace Lanrelia.IO.Embedded.Readers
{
    public interface IConnection
    {
        bool IsConnected { get; }
        object Id { get; }
        byte[] ReadData(int count);
        /// <summary>
        /// The default terminator 13 is the ASCII carriage return.
        /// </summary>
        byte[] ReadLine(byte endOfLine = 13);
        void WriteData(byte[] data);
    }
}
