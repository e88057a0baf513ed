/*
 * A data source that forces a single cycle. It turns the override on, so
 * GetDefaultSettingsForDatasource returns one cycle together with the caller's record count.
 */
namespace DALNELIO.COM.Universal.Models
{
    public class LoggingDataSource : DataSource
    {
        public LoggingDataSource(string header) : base(header)
        {
        }

        protected override bool OverrideNumberOfCycles => true;

        protected override int NumberOfCycles => 1;

        public override object Clone()
        {
            var clone = new LoggingDataSource(Header);
            clone.CopyFrom(this);
            return clone;
        }
    }
}
