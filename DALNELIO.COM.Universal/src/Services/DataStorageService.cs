/*
 * Stores settings and device templates as XML and exports recorded data as semicolon-separated
 * text. Settings go to settings.xml, resolved against the current working directory. Templates are
 * .tmpl files in a Templates folder under the application base directory, created on construction
 * if missing. A map from template objects to file names, filled by loading and storing, decides
 * which file StoreTemplate overwrites and which file DeleteTemplate removes. A template can
 * therefore be deleted only after this instance has loaded or stored it.
 */
using DALNELIO.COM.Universal.Models;
using ExtendedXmlSerializer;
using ExtendedXmlSerializer.Configuration;
using ExtendedXmlSerializer.ContentModel.Members;
using ExtendedXmlSerializer.Core;
using ExtendedXmlSerializer.Core.Sources;
using ExtendedXmlSerializer.Core.Specifications;
using ExtendedXmlSerializer.ExtensionModel;
using ExtendedXmlSerializer.ExtensionModel.Content.Members;
using System;
using System.Collections.Generic;
using System.IO;
using Lanrelia.Infrastructure;
using Lanrelia.IO.Embedded.Protocols;
using Lanrelia.IO.Embedded.Units;
using System.Linq;
using System.Text;

namespace DALNELIO.COM.Universal.Services
{
    public class DataStorageService
    {
        private readonly IExtendedXmlSerializer serializer;
        private readonly string templatesLocation;
        private readonly string templatesSubdir = "Templates";
        private readonly string templateExtension = ".tmpl";

        /// <summary>
        /// Entries are added by loading and storing, and nothing in this class removes them.
        /// </summary>
        private Dictionary<Template, string> templateNames = new Dictionary<Template, string>();
        public DataStorageService()
        {
            // The last two configuration calls let types with constructor parameters, such as
            // Device(name), be rebuilt while their other writable properties are still assigned
            // from the XML.
            serializer = new ConfigurationContainer()
                .EnableReferences()        //Only needed when object references and recursive structures are used.
                .UseOptimizedNamespaces()  //Recommended so that the xml size is smaller. Adds namespace and assembly information only once and reference where needed
                .EnableAllConstructors()   //Required for when private objects are used or when no parameterless constructor.
                .EnableParameterizedContentWithPropertyAssignments()
                .Extend(WritableParameterizedContentExtension.Default)
                .Create();                 //Create an IExtendedXmlSerializer instance

            // BaseDirectory is the folder the application loads from, so the template location
            // does not depend on the working directory.
            this.templatesLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.templatesSubdir);
            if (!Directory.Exists(this.templatesLocation))
            {
                Directory.CreateDirectory(this.templatesLocation);
            }
        }

        public Settings LoadSettings()
        {
            Settings settings = null;
            try
            {
                // A missing file, unreadable XML or any other exception falls through to a default
                // Settings.
                using (StreamReader reader = new StreamReader("settings.xml"))
                {
                    settings = serializer.Deserialize<Settings>(reader);
                }
            }
            catch
            {
            }
            // Also covers a deserializer that returns null.
            if (settings == null)
            {
                settings = new Settings();
            }

            return settings;
        }

        public void SaveSettings(Settings settings)
        {
            // Failures are swallowed, so the caller cannot tell whether the file was written. When
            // the write succeeds, the old file is overwritten.
            try
            {
                using (StreamWriter writer = new StreamWriter("settings.xml"))
                {
                    var serialized = serializer.Serialize(settings);
                    writer.Write(serialized);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Files that fail to load are skipped. Each call deserializes new instances, so each call
        /// adds new map entries and the map keeps growing.
        /// </summary>
        public IEnumerable<Template> GetAvailableTemplates()
        {
            var templates = new List<Template>();
            // EndsWith is case-sensitive here, so a file with an upper-case extension is not
            // listed.
            foreach (var file in Directory.EnumerateFiles(this.templatesLocation).Where(x => x.EndsWith(this.templateExtension)))
            {
                try
                {
                    Template template = null;
                    using (StreamReader reader = new StreamReader(file))
                    {
                        template = serializer.Deserialize<Template>(reader);
                    }

                    templates.Add(template);
                    // Only the file name is kept, and Delete and Store join it with the templates
                    // folder again.
                    templateNames.Add(template, Path.GetFileName(file));
                }
                catch
                {
                }
            }
            return templates;
        }

        public void ExportData(RecordsList data, RecordStructure dataStructure, string autoSaveFilePath)
        {
            // Overwrites the target file, and Encoding.UTF8 makes the writer emit a byte order
            // mark first.
            using (var writer = new StreamWriter(autoSaveFilePath, append: false, Encoding.UTF8))
            {
                // The header repeats the custom name once per custom column, without numbering,
                // and then lists device names in value-major order, matching the data layout.
                // Every field ends with a semicolon, including the last. Example: CustomRows 1
                // named "Ref" with devices A and B and two values each gives "Ref;A;B;A;B;".
                for (int i = 0; i < dataStructure.CustomRows; i++)
                {
                    writer.Write(dataStructure.CustomRowsName + ";");
                }
                for (int valueId = 0; valueId < dataStructure.ValuesPerDevice; valueId++)
                {
	                foreach (var device in dataStructure.Devices)
	                {
		                writer.Write(device.Name + ";");
	                }
				}
				writer.WriteLine();

                // Records with no data are left out. Every other record writes one field per Data
                // entry, so a record with fewer entries produces a shorter line.
                foreach (var record in data.Where(x => x.DeviceData.Any()))
                {
                    foreach (var dataValue in record.DeviceData)
                    {
                        // Data does not override Equals, so IndexOf finds this Data object by
                        // reference and yields its position in the list.
                        if (record.DeviceData.IndexOf(dataValue) < dataStructure.CustomRows) //its custom data
                        {
                            writer.Write(dataValue.Note + ";");
                        }
                        else if (dataValue.Value.HasValue)
                        {
                            // The device owning the column sets the decimal places. With
                            // CustomRows 1 and devices A and B, index 3 maps to (3 - 1) % 2 = 0,
                            // which is device A.
                            var valueAsString = Helpers.FormatNumber(dataValue.Value, dataStructure.GetNumberOfDecimalPlaces(record.DeviceData.IndexOf(dataValue)));
                            writer.Write(valueAsString + ";");
                        }
                        else
                        {
                            // A missing value keeps its column as an empty field.
                            writer.Write(";");
                        }
                    }
                    writer.WriteLine();
                }
            }
        }

        public bool DeleteTemplate(Template template)
        {
            // A template with no known file returns false. After a successful delete the map entry
            // is kept.
            if (templateNames.ContainsKey(template))
            {
                var filename = templateNames[template];
                try
                {
                    // Any failure to delete returns false.
                    File.Delete(Path.Combine(this.templatesLocation, filename));
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        public bool StoreTemplate(Template template)
        {
            try
            {
                var foundFilename = string.Empty;
                // A known template overwrites its own file. A new one gets a free name, recorded
                // before the write, so a later store reuses that name even if this write fails.
                if (templateNames.ContainsKey(template))
                {
                    foundFilename = templateNames[template];
                }
                else
                {
                    foundFilename = GetFilenameForTemplate(template);
                    templateNames.Add(template, foundFilename);
                }

                using (StreamWriter writer = new StreamWriter(Path.Combine(this.templatesLocation, foundFilename)))
                {
                    var serialized = serializer.Serialize(template);
                    writer.Write(serialized);
                }
                return true;
            }
            catch
            {
                // Exceptions are rethrown, so this method either returns true or throws.
                throw;
            }
        }

        /// <summary>
        /// The suffix is the count of files starting with the name plus one. Example: "Test.tmpl"
        /// and "Test_2.tmpl" exist, so a new "Test" becomes "Test_3.tmpl"; a suffix whose file
        /// already exists is skipped for the next free one. Names that merely share a prefix, like
        /// "Tester", raise the count too.
        /// </summary>
        private string GetFilenameForTemplate(Template template)
        {
            var sanitized = template.Name.MakeValidFileName();
            // The pattern counts files with any extension whose names start with the sanitized
            // name.
            var filesCount = Directory.GetFiles(this.templatesLocation, sanitized + "*").Count();
            // With no match, the sanitized name is used without a suffix.
            if (filesCount > 0)
            {
                while (File.Exists(Path.Combine(this.templatesLocation, String.Format("{0}_{1}{2}", sanitized, filesCount + 1, this.templateExtension))))
                {
                    filesCount++;
                }
                sanitized += String.Format("_{0}", filesCount + 1);
            }
            return sanitized + this.templateExtension;
        }
    }

    /// <summary>
    /// Registers its own member specifications, holding only IsValidMemberType, in place of the
    /// default IMemberSpecifications, so member selection rests on that single check.
    /// </summary>
    class WritableParameterizedContentExtension : ISerializerExtension
    {
        public static WritableParameterizedContentExtension Default { get; } = new WritableParameterizedContentExtension();

        public WritableParameterizedContentExtension() { }

        public IServiceRepository Get(IServiceRepository parameter)
            => parameter.RegisterWithDependencies<IMemberSpecifications,
                MemberSpecifications>();

        /// <summary>
        /// Nothing remains to do after registration.
        /// </summary>
        public void Execute(IServices parameter)
        {
        }

        private sealed class MemberSpecifications : Items<ISpecification<IMember>>, IMemberSpecifications
        {
            public MemberSpecifications(IsValidMemberType specification) : base(specification)
            {
            }
        }
    }
}
