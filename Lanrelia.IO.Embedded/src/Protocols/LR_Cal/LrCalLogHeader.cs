/*
 * Decodes a fixed-length log header reply into decimal places, unit, timestamp, channel count and
 * per-record byte size, choosing one of four layouts by the protocol type given to the
 * constructor. Each layout method first checks the exact length and the constant bytes in its own
 * address-to-byte table, then reads ASCII digit fields at fixed offsets; IsValid holds that
 * check's outcome. Properties a layout does not carry keep their defaults. The record count comes
 * from a separate reply and is filled in afterwards through ParseRecordsCount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    /// <summary>
    /// Represent a log header record, which contains info about the log itself
    /// </summary>
    public class LrCalLogHeader : IValid
    {
        #region static

        /// <summary>
        /// Addresses and values that are constants in this header. other values are the required info
        /// </summary>
        private static Dictionary<int, byte> controlValuesLFC80 = new Dictionary<int, byte>()
        {
            { 0, 0x4C },
            { 1, 0x33},
            { 5, 0x30},
            { 7, 0x30},
            { 25, 0x0d},
        };

        /// <summary>
        /// Addresses and values that are constants in this header. other values are the required info
        /// </summary>
        private static Dictionary<int, byte> controlValuesDALNELIO80 = new Dictionary<int, byte>()
        {
            { 0, 0x4C },
            { 1, 0x33},
            { 3, 0x30},
            { 4, 0x30},
            { 5, 0x30},
            { 6, 0x30},
            { 18, 0x0d},
        };

        /// <summary>
        /// Addresses and values that are constants in this header. other values are the required info
        /// </summary>
        private static Dictionary<int, byte> controlValuesLHM = new Dictionary<int, byte>()
        {
            { 0, 0x4C },
            { 1, 0x33},
            { 37, 0x0d},
        };

        /// <summary>
        /// Addresses and values that are constants in this header. other values are the required info
        /// </summary>
        private static Dictionary<int, byte> controlValuesTLDMM = new Dictionary<int, byte>()
        {
            { 0, 0x4C },
            { 1, 0x33},
            { 3, 0x30},
            { 4, 0x30},
            { 5, 0x30},
            { 6, 0x30},
            { 18, 0x0d},
        };

        #endregion

        #region Properties

        /// <summary>
        /// Per-record byte count: LFC80 fixes it at 8, the other layouts read it as two ASCII
        /// digits.
        /// </summary>
        public int BytesToTransit { get; private set; }
        public int NumberOfDecimalPoints { get; private set; }
        public int Unit { get; private set; }
        public DateTime Date { get; private set; }
        public int NumberOfRecords { get; private set; }
        public bool IsValid { get; private set; }
        public int ChannelCount { get; private set; }

        #endregion

        public LrCalLogHeader(byte[] data, ProtocolType protocolType)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            // A protocol type without a case here leaves IsValid false and every property at its
            // default.
            switch (protocolType)
            {
                case ProtocolType.LFC80:
                    IsValid = ParseLfc80(data);
                    break;
                case ProtocolType.DALNELIO80:
                    IsValid = ParseDalnelio80(data);
                    break;
                case ProtocolType.LHM:
                    IsValid = ParseLhm(data);
                    break;
                case ProtocolType.TLDMM2:
                    IsValid = ParseTldmm2(data);
                    break;
            }
        }
        /// <summary>
        /// Reads a six-digit ASCII count from offsets 3 to 8 of a separate reply, e.g. bytes
        /// spelling 000120 give 120; int.Parse throws on non-digits. Returns this so the call can
        /// be chained after the constructor.
        /// </summary>
        public LrCalLogHeader ParseRecordsCount(byte[] data)
        {
            var numberOfRecordsHeader = Encoding.ASCII.GetString(data.Skip(3).Take(6).ToArray());
            NumberOfRecords = int.Parse(numberOfRecordsHeader, CultureInfo.InvariantCulture);
            return this;
        }
        private bool ParseLfc80(byte[] data)
        {
            // Accepts only a 26-byte reply whose fixed offsets match controlValuesLFC80; anything
            // else returns false and sets nothing.
            if (data.Length == 26 && controlValuesLFC80.Keys.All(x => data[x] == controlValuesLFC80[x]))
            {
                BytesToTransit = 8;
                // Decimal places and unit are single ASCII digits at offsets 3 and 4; a non-digit
                // throws FormatException.
                NumberOfDecimalPoints = int.Parse(string.Format("{0}", (char)data[3]), CultureInfo.InvariantCulture);
                Unit = int.Parse(string.Format("{0}", (char)data[4]), CultureInfo.InvariantCulture);
                // Six two-digit fields from offset 8 give year, month, day, hour, minute and
                // second; TryParse leaves 0 for an unreadable field.
                int.TryParse(Encoding.ASCII.GetString(data.Skip(8).Take(2).ToArray()), out int year);
                int.TryParse(Encoding.ASCII.GetString(data.Skip(10).Take(2).ToArray()), out int month);
                int.TryParse(Encoding.ASCII.GetString(data.Skip(12).Take(2).ToArray()), out int day);
                int.TryParse(Encoding.ASCII.GetString(data.Skip(14).Take(2).ToArray()), out int hours);
                int.TryParse(Encoding.ASCII.GetString(data.Skip(16).Take(2).ToArray()), out int minutes);
                int.TryParse(Encoding.ASCII.GetString(data.Skip(18).Take(2).ToArray()), out int seconds);
                // The year is two digits, so it is placed in 2000 to 2099. Clamping keeps each
                // part inside DateTime's limits, e.g. month "00" parses as 0 and becomes 1, and
                // minute "75" becomes 59.
                year += 2000;
                Coerce(2000, 2099, ref year);
                Coerce(1, 12, ref month);
                Coerce(1, 31, ref day);
                Coerce(0, 23, ref hours);
                Coerce(0, 59, ref minutes);
                Coerce(0, 59, ref seconds);
                Date = new DateTime(year, month, day, hours, minutes, seconds);
                ChannelCount = 1;
                return true;
            }
            return false;
        }
        private void Coerce(int min, int max, ref int value)
        {
            if (value < min)
                value = min;
            if (value > max)
                value = max;
        }
        private bool ParseDalnelio80(byte[] data)
        {
            // Needs exactly 19 bytes matching controlValuesDALNELIO80; this layout has no
            // timestamp, so Date keeps its default.
            if (data.Length == 19 && controlValuesDALNELIO80.Keys.All(x => data[x] == controlValuesDALNELIO80[x]))
            {
                NumberOfDecimalPoints = int.Parse(string.Format("{0}", (char)data[2]), CultureInfo.InvariantCulture);
                Unit = int.Parse(string.Format("{0}{1}", (char)data[7], (char)data[8]), CultureInfo.InvariantCulture);
                // Offset 10 holds the channel count minus one, e.g. digit 1 gives two channels.
                ChannelCount = int.Parse(string.Format("{0}", (char)data[10]), CultureInfo.InvariantCulture) + 1;
                BytesToTransit = int.Parse(string.Format("{0}{1}", (char)data[11], (char)data[12]), CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }
        private bool ParseLhm(byte[] data)
        {
            if (data.Length == 38 && controlValuesLHM.Keys.All(x => data[x] == controlValuesLHM[x]))
            {
                // Offsets 2 to 13 are twelve ASCII digits in seconds, minutes, hours, day, month,
                // two-digit year order; ParseExact throws if they do not form a real time.
                var timeStr = Encoding.ASCII.GetString(data.Skip(2).Take(12).ToArray());
                Date = DateTime.ParseExact(timeStr, "ssmmHHddMMyy", CultureInfo.InvariantCulture);

                BytesToTransit = int.Parse(string.Format("{0}{1}", (char)data[27], (char)data[28]), CultureInfo.InvariantCulture);
                // An 8-byte record maps to one channel and a 12-byte record to two; any other size
                // gives 0. Decimal places and unit stay 0 in this layout.
                ChannelCount = BytesToTransit == 8 ? 1 : (BytesToTransit == 12 ? 2 : 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same layout and checks as ParseDalnelio80.
        /// </summary>
        private bool ParseTldmm2(byte[] data)
        {
            // Checks against controlValuesTLDMM, a separate table holding the same entries as the
            // DALNELIO80 one.
            if (data.Length == 19 && controlValuesTLDMM.Keys.All(x => data[x] == controlValuesTLDMM[x]))
            {
                NumberOfDecimalPoints = int.Parse(string.Format("{0}", (char)data[2]), CultureInfo.InvariantCulture);
                Unit = int.Parse(string.Format("{0}{1}", (char)data[7], (char)data[8]), CultureInfo.InvariantCulture);
                ChannelCount = int.Parse(string.Format("{0}", (char)data[10]), CultureInfo.InvariantCulture) + 1;
                BytesToTransit = int.Parse(string.Format("{0}{1}", (char)data[11], (char)data[12]), CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }
    }
}
