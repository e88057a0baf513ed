/*
 * Checks how RecordsList and Record expose a calibration table to data binding: one property per
 * note column and one per device per cycle, named by device name plus cycle index, with values
 * written as numbers and read back as text rounded to the device's DecimalPlaces. The same columns
 * drive ExportData's semicolon-separated file, and the last test checks the cycle and record
 * defaults each data source type hands out. Tests set the invariant culture so the expected text
 * uses a dot as decimal separator.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using Record = DALNELIO.COM.Universal.Models.Record;

namespace DALNELIO.COM.Universal.Tests
{
    public class TableTests
    {
        /// <summary>
        /// One note column, two devices and two cycles, as a calibration table builds it.
        /// </summary>
        private static (RecordsList List, RecordStructure Structure) Table(int records)
        {
            // One note column titled Note and two cycles, so each device gets one column per
            // cycle.
            var structure = new RecordStructure(1, "Note", 2);
            structure.Devices.Add(new Device("p1") { DecimalPlaces = 1 });
            structure.Devices.Add(new Device("p2") { DecimalPlaces = 3 });
            var list = new RecordsList();
            for (int i = 0; i < records; i++)
            {
                list.Add(new Record(structure));
            }
            return (list, structure);
        }

        [Fact]
        public void RecordGridHasNoteAndDeviceColumnsAndWritesBack()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var (list, _) = Table(2);

            var columns = ((ITypedList)list).GetItemProperties(null);
            // Notes come first, then the devices for cycle 0, then for cycle 1: p10 is p1 in cycle
            // 0 and p21 is p2 in cycle 1.
            Assert.Equal(new[] { "Note0", "p10", "p20", "p11", "p21" }, columns.Cast<PropertyDescriptor>().Select(x => x.Name));
            // Display names drop the cycle index, so a grid header shows p1 and p2 twice.
            Assert.Equal(new[] { "Note", "p1", "p2", "p1", "p2" }, columns.Cast<PropertyDescriptor>().Select(x => x.DisplayName));

            var record = list[1];
            var properties = TypeDescriptor.GetProperties(record);
            properties["Note0"].SetValue(record, "first point");
            // p2 has 3 decimal places, so 2.34567 reads back as 2.346.
            properties["p21"].SetValue(record, 2.34567);

            // One write fills DeviceData with an entry for each of the five columns, while the
            // untouched list[0] stays empty.
            Assert.Equal(5, record.DeviceData.Count);
            Assert.Equal("first point", properties["Note0"].GetValue(record));
            Assert.Equal("2.346", properties["p21"].GetValue(record));
            Assert.Null(properties["p10"].GetValue(record));
            Assert.Empty(list[0].DeviceData);

            // Each note column binds to its own cell.
            var notes = new Record(new RecordStructure(2, "Note", 1));
            TypeDescriptor.GetProperties(notes)["Note1"].SetValue(notes, "second");
            Assert.Equal(new[] { null, "second" }, notes.DeviceData.Select(x => x.Note));
        }

        [Fact]
        public void DecimalPlacesFollowTheDeviceOfTheColumn()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var (list, _) = Table(1);
            var properties = TypeDescriptor.GetProperties(list[0]);

            // p1 has 1 decimal place, so 1.26 reads back as 1.3.
            properties["p11"].SetValue(list[0], 1.26f);
            properties["p20"].SetValue(list[0], null);

            Assert.Equal("1.3", properties["p11"].GetValue(list[0]));
            // A null written to a p2 column reads back as zero with p2's three places.
            Assert.Equal("0.000", properties["p20"].GetValue(list[0]));
            // FormatNumber gives empty text for a missing value.
            Assert.Equal(string.Empty, Helpers.FormatNumber(null, 2));
        }

        [Fact]
        public void ExportWritesHeadersAndRowsWithData()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var (list, structure) = Table(3);
            var properties = TypeDescriptor.GetProperties(list[0]);
            properties["Note0"].SetValue(list[0], "10 bar");
            properties["p10"].SetValue(list[0], 9.96);
            properties["p21"].SetValue(list[0], 10.0123);
            properties["p11"].SetValue(list[2], 1.5);
            var file = Path.GetTempFileName();

            try
            {
                new DataStorageService().ExportData(list, structure, file);

                // Numbers are rounded per device as in the grid: 9.96 with 1 place is 10.0 and
                // 10.0123 with 3 places is 10.012. list[1] holds no data and yields no line, and
                // the line for list[2] ends after 1.5 with no field for p21.
                Assert.Equal(new[]
                {
                    "Note;p1;p2;p1;p2;",
                    "10 bar;10.0;;;10.012;",
                    ";;;1.5;",
                }, File.ReadAllLines(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DataSourcesOverrideTheCyclesTheyLog()
        {
            // Calibration keeps the given 4 cycles and 15 records, while logging and memory
            // sources force one cycle and keep the record count.
            Assert.Equal((4, 15), new CalibrationDataSource("c").GetDefaultSettingsForDatasource(4, 15));
            Assert.Equal((1, 15), new LoggingDataSource("l").GetDefaultSettingsForDatasource(4, 15));
            Assert.Equal((1, 9), new MemoryDataSource("m").GetDefaultSettingsForDatasource(4, 9));
        }
    }
}
