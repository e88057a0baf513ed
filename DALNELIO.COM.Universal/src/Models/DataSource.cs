/*
 * Base for data sources that have a fixed header, a settable path and an optional fixed cycle
 * count. Each subclass decides through OverrideNumberOfCycles whether
 * GetDefaultSettingsForDatasource replaces the requested cycle count with its own NumberOfCycles.
 * The record count always passes through unchanged.
 */
using System;

namespace DALNELIO.COM.Universal.Models
{
    public abstract class DataSource : ICloneable
    {
        public string Header { get; }

        public string Path { get; set; }

        protected abstract bool OverrideNumberOfCycles { get; }

        protected abstract int NumberOfCycles { get; }

        public DataSource(string header)
        {
            Header = header;
        }

        /// <summary>
        /// Copies only Path, because each subclass Clone passes Header to the constructor.
        /// </summary>
        protected void CopyFrom(DataSource other)
        {
            this.Path = other.Path;
        }

        public abstract object Clone();
        public (int NumberOfCycles, int NumberOfRecords) GetDefaultSettingsForDatasource(int numberOfCycles, int numberOfRecords)
        {
            // For example, with the override on and NumberOfCycles 1, asking for (10, 500) gives
            // (1, 500).
            if (OverrideNumberOfCycles)
            {
                return (NumberOfCycles, numberOfRecords);
            }
            return (numberOfCycles, numberOfRecords);
        }
    }
}
