/*
 * Holds a named set of devices and data sources. It starts with a calibration source and a logging
 * source, and it can take in another template's contents by cloning them.
 */
using System;
using System.Collections.Generic;

namespace DALNELIO.COM.Universal.Models
{
    public class Template
    {
        public Template(string name)
        {
            Devices = new List<Device>();
            DataSources = new List<DataSource>();
            Name = name;
            DataSources.Add(new CalibrationDataSource("Calibration"));
            DataSources.Add(new LoggingDataSource("Logging"));
        }

        public string Name { get; set; }
        public DateTime LastAccessDate { get; set; }
        public List<Device> Devices { get; set; }
        public List<DataSource> DataSources { get; set; }

        /// <summary>
        /// Devices are added after any that are already present. Data sources, including the two
        /// defaults from the constructor, are replaced by clones of the other template's sources.
        /// </summary>
        public void CopyFrom(Template other)
        {
            foreach (Device d in other.Devices)
            {
                Devices.Add((Device)d.Clone());
            }
            DataSources.Clear();
            foreach (DataSource ds in other.DataSources)
            {
                DataSources.Add((DataSource)ds.Clone());
            }
        }
    }
}
