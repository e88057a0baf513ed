/*
 * Decodes one binary log record into an index and a float reading, with date and unit supplied by
 * the caller; valid only for a supported length whose index matches the expected one.
 */
using System;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    public class LrCalRecord : IValid
    {
        public DateTime Date { get; private set; }
        public double Value { get; private set; }
        public int Unit { get; private set; }
        public int Index { get; private set; }
        public bool IsValid { get; private set; }

        public LrCalRecord(byte[] record, int recordIndex, DateTime recordDate, int unit)
        {
            Date = recordDate;
            Unit = unit;
            IsValid = Parse(record, recordIndex);
        }
        private bool Parse(byte[] record, int actualIndex)
        {
            // 8- and 12-byte records hold a 32-bit index then a float; a 12-byte record's last
            // four bytes are unread. Byte order follows the machine.
            if (record.Length == 8 || record.Length == 12)
            {
                Index = BitConverter.ToInt32(record, 0);
                Value = BitConverter.ToSingle(record, 4);
            }
            else if (record.Length == 6)
            {
                // 6-byte records use a 16-bit index.
                Index = BitConverter.ToInt16(record, 0);
                Value = BitConverter.ToSingle(record, 2);
            }
            else
            {
                return false;
            }
            if (Index != actualIndex)
                return false;
            return true;
        }
    }
}
