/*
 * Holds defaults of four cycles and fifteen records until the setters change them.
 */
namespace DALNELIO.COM.Universal.Models
{
    public class Settings
    {
        public int DefaultNumberOfCycles { get; set; }
        public int DefaultNumberOfRecords { get; set; }

        public Settings()
        {
            DefaultNumberOfCycles = 4;
            DefaultNumberOfRecords = 15;
        }
    }
}
