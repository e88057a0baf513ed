/*
 * Decodes a 10-byte ASCII reply into a one-digit command, a one-character status and a six-digit
 * value, and can require the command to match one the caller expects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    public class LrCalValue : IValid
    {
        #region static

        /// <summary>
        /// Addresses and values that are constants in this header. other values are the required info
        /// </summary>
        private static Dictionary<int, byte> controlValues = new Dictionary<int, byte>()
        {
            { 0, 0x4C }
        };
        #endregion
        #region Properties

        public bool IsValid { get; private set; }
        public int Value { get; private set; }
        public string Status { get; private set; }
        public int Command { get; private set; }
        #endregion
        public LrCalValue(byte[] data, int? command = null)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            // Parse runs first, so Command is set before the comparison; with no expected command
            // the right side equals Command and only parsing decides. E.g. expecting 4 but
            // receiving command 2 gives IsValid false.
            IsValid = Parse(data) && Command == (command ?? Command);
        }

        private bool Parse(byte[] data)
        {
            // Only byte 0 is fixed; command sits at offset 1, status at 2, value at 3 to 8, and
            // offset 9 is not read.
            if (data.Length == 10 && controlValues.Keys.All(x => data[x] == controlValues[x]))
            {
                var commandParse = Encoding.ASCII.GetString(data.Skip(1).Take(1).ToArray());
                var valueParse = Encoding.ASCII.GetString(data.Skip(3).Take(6).ToArray());
                // A non-digit command byte or a non-numeric value field makes the reply invalid.
                if (!int.TryParse(commandParse, NumberStyles.Integer, CultureInfo.InvariantCulture, out var command)
                    || !int.TryParse(valueParse, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    return false;
                }
                // Properties are assigned only after both numbers parse, so a failed reply leaves
                // Command and Value at 0 and Status null.
                Command = command;
                Value = value;
                Status = Encoding.ASCII.GetString(data.Skip(2).Take(1).ToArray());
                return true;
            }
            return false;
        }
    }
}
