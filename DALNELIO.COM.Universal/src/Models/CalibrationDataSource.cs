/*
 * A data source that keeps the caller's cycle count. OverrideNumberOfCycles is false, so
 * GetDefaultSettingsForDatasource never reads NumberOfCycles and its throwing getter is not
 * reached that way. Clone copies Header and Path.
 */
namespace DALNELIO.COM.Universal.Models
{
    public class CalibrationDataSource : DataSource
    {
        public CalibrationDataSource(string header) : base(header)
        {
        }

        protected override bool OverrideNumberOfCycles => false;

        protected override int NumberOfCycles => throw new System.NotSupportedException();

        public override object Clone()
        {
            var clone = new CalibrationDataSource(Header);
            clone.CopyFrom(this);
            return clone;
        }
    }
}
