using System.IO;
using System.Linq;

namespace Lanrelia.Infrastructure
{
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces every character a file name cannot hold with '_'.
        /// </summary>
        public static string MakeValidFileName(this string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
