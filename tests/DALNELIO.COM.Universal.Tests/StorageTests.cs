/*
 * Exercises DataStorageService, ActiveTemplateService and SettingsService against the real
 * Templates folder and settings.xml, checking that what is stored reads back the same through a
 * fresh service. The constructor records which template files and what settings text exist, and
 * Dispose deletes any template file added since and then writes back or removes settings.xml, so
 * each test leaves the disk as it found it. The xUnit collection attribute keeps these tests from
 * running in parallel with each other, which matters because they share one folder and one
 * settings file. Reload and AssertSameContent are the shared read-back and comparison steps.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using Lanrelia.IO.Embedded.Protocols;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace DALNELIO.COM.Universal.Tests
{
    /// <summary>
    /// Templates go to the Templates folder under the base directory and settings.xml to the
    /// current folder: each test puts both back as it found them.
    /// </summary>
    [Collection("Storage")]
    public class StorageTests : IDisposable
    {
        private readonly string templates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
        /// <summary>
        /// File names present when the test started; Dispose compares against this list, so only
        /// files created during the test are deleted.
        /// </summary>
        private readonly string[] templatesBefore;
        /// <summary>
        /// Null means no settings.xml existed, which Dispose answers by deleting the file rather
        /// than writing it back.
        /// </summary>
        private readonly string settingsBefore;
        private readonly DataStorageService storage = new DataStorageService();

        public StorageTests()
        {
            templatesBefore = Directory.GetFiles(templates);
            settingsBefore = File.Exists("settings.xml") ? File.ReadAllText("settings.xml") : null;
        }

        public void Dispose()
        {
            // Except removes the starting names, leaving just the files the test created.
            foreach (var file in Directory.GetFiles(templates).Except(templatesBefore))
            {
                File.Delete(file);
            }
            if (settingsBefore == null)
            {
                File.Delete("settings.xml");
            }
            else
            {
                File.WriteAllText("settings.xml", settingsBefore);
            }
        }

        private static Template TemplateWithDevices(string name)
        {
            // The date carries a time down to the second, so the equality check in
            // AssertSameContent also catches a stored date that loses its time of day.
            var template = new Template(name) { LastAccessDate = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local) };
            // Every compared device field and serial setting gets a non-default value, so a field
            // dropped by storage shows up as a mismatch.
            template.Devices.Add(new Device("gauge")
            {
                Protocol = ProtocolType.DALNELIO80,
                Channel = 2,
                Address = 7,
                Color = "#FF0000",
                DecimalPlaces = 4,
                SerialPortSettings = new Lanrelia.IO.Embedded.Serial.SerialPortSettings
                {
                    Port = "/dev/ttyS3", Speed = 19200, ParityType = Parity.Even, DataBits = 7, StopBits = StopBits.Two
                }
            });
            // A second device with only a protocol set checks that a mostly default device
            // survives too, and gives Save as a two-device list to copy.
            template.Devices.Add(new Device("meter") { Protocol = ProtocolType.PM111_Battery });
            // Relies on a new Template already holding a data source at index 0.
            template.DataSources[0].Path = "calibration.csv";
            return template;
        }

        /// <summary>
        /// A new DataStorageService reads the folder again instead of reusing the shared instance,
        /// and Single fails the test if the name is missing or listed twice.
        /// </summary>
        private Template Reload(string name) => new DataStorageService().GetAvailableTemplates().Single(x => x.Name == name);

        private static void AssertSameContent(Template expected, Template actual)
        {
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.LastAccessDate, actual.LastAccessDate);
            // Counts are checked first because Zip stops at the shorter list and would otherwise
            // hide missing devices.
            Assert.Equal(expected.Devices.Count, actual.Devices.Count);
            foreach (var (e, a) in expected.Devices.Zip(actual.Devices))
            {
                Assert.Equal((e.Name, e.Protocol, e.Channel, e.Address, e.Color, e.DecimalPlaces),
                    (a.Name, a.Protocol, a.Channel, a.Address, a.Color, a.DecimalPlaces));
                Assert.Equal((e.SerialPortSettings.Port, e.SerialPortSettings.Speed, e.SerialPortSettings.ParityType, e.SerialPortSettings.DataBits, e.SerialPortSettings.StopBits),
                    (a.SerialPortSettings.Port, a.SerialPortSettings.Speed, a.SerialPortSettings.ParityType, a.SerialPortSettings.DataBits, a.SerialPortSettings.StopBits));
            }
            // Data sources are compared in order by concrete type, header and path.
            Assert.Equal(expected.DataSources.Select(x => (x.GetType(), x.Header, x.Path)), actual.DataSources.Select(x => (x.GetType(), x.Header, x.Path)));
        }

        [Fact]
        public void StoredTemplateComesBackEqual()
        {
            var template = TemplateWithDevices("round trip");
            Assert.True(storage.StoreTemplate(template));

            AssertSameContent(template, Reload("round trip"));
        }

        [Fact]
        public void TemplatesAreListedNewestFirst()
        {
            storage.StoreTemplate(new Template("older") { LastAccessDate = new DateTime(2025, 1, 1) });
            storage.StoreTemplate(new Template("newer") { LastAccessDate = new DateTime(2026, 1, 1) });

            // The order the template window lists them in.
            var names = storage.GetAvailableTemplates().OrderBy(x => x.LastAccessDate).Reverse().Select(x => x.Name)
                .Where(x => x == "older" || x == "newer");

            // Sorted by date and reversed, the 2026 template comes before the 2025 one; the name
            // filter ignores any templates already in the folder.
            Assert.Equal(new[] { "newer", "older" }, names);
        }

        [Fact]
        public void SelectingATemplateStoresTheOneLeftAndTheOneChosen()
        {
            var service = new ActiveTemplateService(storage);
            var first = new Template("first");
            var second = new Template("second");
            var changes = 0;
            // Counts ActiveTemplateChanged events, one expected per assignment below.
            service.ActiveTemplateChanged += (s, e) => changes++;

            service.ActiveTemplate = first;
            // The device is added after selection and before the switch, so finding it in the
            // reloaded first template shows the template being left is stored at the moment of
            // switching.
            first.Devices.Add(new Device("added later"));
            service.ActiveTemplate = second;

            Assert.Equal(2, changes);
            Assert.Equal("added later", Reload("first").Devices.Single().Name);
            // The chosen template is stored as well, since it can be reloaded though it was never
            // stored directly.
            Assert.NotNull(Reload("second"));
        }

        [Fact]
        public void RenameDeletesAndStoresUnderTheNewName()
        {
            var template = new Template("before rename");
            storage.StoreTemplate(template);

            // As the template window renames: delete the stored copy, then store under the new name.
            Assert.True(storage.DeleteTemplate(template));
            template.Name = "after rename";
            storage.StoreTemplate(template);

            // A fresh service lists what is on disk after the delete and the store.
            var names = new DataStorageService().GetAvailableTemplates().Select(x => x.Name).ToList();
            Assert.Contains("after rename", names);
            Assert.DoesNotContain("before rename", names);
        }

        [Fact]
        public void DeletedTemplateIsGoneAndUnknownOnesAreRefused()
        {
            var template = new Template("to delete");
            storage.StoreTemplate(template);

            Assert.True(storage.DeleteTemplate(template));
            Assert.DoesNotContain(new DataStorageService().GetAvailableTemplates(), x => x.Name == "to delete");
            // DeleteTemplate answers false for a template that has no stored file.
            Assert.False(storage.DeleteTemplate(new Template("never stored")));
        }

        [Fact]
        public void SaveAsCopiesDevicesAndDataSources()
        {
            var service = new ActiveTemplateService(storage);
            var original = TemplateWithDevices("original");
            service.ActiveTemplate = original;

            // As the main menu's Save as does: a new template copied from the active one, then selected.
            var copy = new Template("copy") { LastAccessDate = original.LastAccessDate };
            copy.CopyFrom(original);
            service.ActiveTemplate = copy;

            // The expected template takes the original's device and data source lists with the
            // copy's name, so the reloaded copy must match the original's content.
            AssertSameContent(new Template("copy") { LastAccessDate = original.LastAccessDate, Devices = original.Devices, DataSources = original.DataSources }, Reload("copy"));
            // CopyFrom builds new device objects rather than sharing the original's.
            Assert.NotSame(original.Devices[0], copy.Devices[0]);
            Assert.Equal(2, copy.DataSources.Count);

            // SaveAsNewTemplate stores the active template, here the copy, under a new name, and
            // its devices gauge and meter come back in order.
            service.SaveAsNewTemplate("shared devices");
            Assert.Equal(new[] { "gauge", "meter" }, Reload("shared devices").Devices.Select(x => x.Name));
        }

        [Fact]
        public void TemplatesOfOneNameGetNumberedFiles()
        {
            var first = new Template("twin");
            storage.StoreTemplate(first);
            storage.StoreTemplate(new Template("twin"));
            // The slash in this name becomes an underscore in the file name.
            storage.StoreTemplate(new Template("a/b"));

            // Ordinal ordering keeps the expected order independent of culture: '.' sorts before
            // '_', so twin.tmpl comes before twin_2.tmpl.
            var files = Directory.GetFiles(templates).Except(templatesBefore).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal);
            Assert.Equal(new[] { "a_b.tmpl", "twin.tmpl", "twin_2.tmpl" }, files);

            // With the first file gone, a third twin takes the next free number.
            storage.DeleteTemplate(first);
            // The assertion below shows this file named twin_3 rather than taking the bare
            // twin.tmpl again.
            storage.StoreTemplate(new Template("twin"));
            files = Directory.GetFiles(templates).Except(templatesBefore).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal);
            Assert.Equal(new[] { "a_b.tmpl", "twin_2.tmpl", "twin_3.tmpl" }, files);
        }

        [Fact]
        public void SettingsAreSavedAndLoaded()
        {
            var service = new SettingsService(storage);
            var raised = 0;
            EventHandler handler = (s, e) => raised++;
            // SettingsChanged is static, so the handler is removed in finally to keep it from
            // counting events raised in other tests.
            SettingsService.SettingsChanged += handler;
            try
            {
                service.Settings.DefaultNumberOfCycles = 6;
                service.Settings.DefaultNumberOfRecords = 21;
                service.SaveSettings();
            }
            finally
            {
                SettingsService.SettingsChanged -= handler;
            }

            // Loading through a new service and storage reads the values back from settings.xml.
            var loaded = new SettingsService(new DataStorageService()).Settings;
            Assert.Equal((6, 21), (loaded.DefaultNumberOfCycles, loaded.DefaultNumberOfRecords));
            // One save raises the event once; setting the two properties before it raises nothing.
            Assert.Equal(1, raised);
        }

        [Fact]
        public void UnreadableSettingsGiveTheDefaults()
        {
            // Truncated XML that cannot be parsed.
            File.WriteAllText("settings.xml", "<Settings><DefaultNumberOfCycles>x");

            var loaded = storage.LoadSettings();

            // The defaults are 4 cycles and 15 records.
            Assert.Equal((4, 15), (loaded.DefaultNumberOfCycles, loaded.DefaultNumberOfRecords));
        }
    }
}
