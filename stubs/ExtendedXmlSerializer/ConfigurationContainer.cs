// Stand-in for the ExtendedXmlSerializer package, which no registry here serves. A small XML
// serializer written from DataStorageService's calls: an element per object and per member, the
// concrete type in a "type" attribute where it differs from the declared one, constructors bound
// to the elements of the same name, then writable properties assigned.
using ExtendedXmlSerializer.ContentModel.Members;
using ExtendedXmlSerializer.ExtensionModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ExtendedXmlSerializer.Configuration
{
    public class ConfigurationContainer
    {
        private readonly List<ISerializerExtension> extensions = new List<ISerializerExtension>();

        /// <summary>
        /// Recorded only: no object graph this project writes reaches an object twice.
        /// </summary>
        public bool ReferencesEnabled { get; private set; }

        /// <summary>
        /// Recorded only: type names are written in full where needed.
        /// </summary>
        public bool OptimizedNamespaces { get; private set; }

        public bool AllConstructors { get; private set; }

        public bool ParameterizedContent { get; private set; }

        public ConfigurationContainer EnableReferences() { ReferencesEnabled = true; return this; }

        public ConfigurationContainer UseOptimizedNamespaces() { OptimizedNamespaces = true; return this; }

        /// <summary>
        /// Non-public constructors may be used too.
        /// </summary>
        public ConfigurationContainer EnableAllConstructors() { AllConstructors = true; return this; }

        /// <summary>
        /// Constructor parameters are taken from the members of the same name, then writable
        /// properties are assigned.
        /// </summary>
        public ConfigurationContainer EnableParameterizedContentWithPropertyAssignments() { ParameterizedContent = true; return this; }

        public ConfigurationContainer Extend(ISerializerExtension extension) { extensions.Add(extension); return this; }

        public IExtendedXmlSerializer Create()
        {
            var services = new ServiceRepository();

            foreach (var extension in extensions)
            {
                extension.Get(services);
            }

            foreach (var extension in extensions)
            {
                extension.Execute(services);
            }

            return new XmlContentSerializer((IMemberSpecifications)services.Get(typeof(IMemberSpecifications)), AllConstructors, ParameterizedContent);
        }
    }

    internal sealed class XmlContentSerializer : IExtendedXmlSerializer
    {
        private const string TypeAttribute = "type";

        private readonly IMemberSpecifications specifications;
        private readonly BindingFlags constructorFlags;
        private readonly bool parameterizedContent;

        public XmlContentSerializer(IMemberSpecifications specifications, bool allConstructors, bool parameterizedContent)
        {
            this.specifications = specifications;
            this.constructorFlags = BindingFlags.Instance | BindingFlags.Public | (allConstructors ? BindingFlags.NonPublic : 0);
            this.parameterizedContent = parameterizedContent;
        }

        private sealed class Member : IMember
        {
            public Member(PropertyInfo property) => Property = property;

            public PropertyInfo Property { get; }
            public string Name => Property.Name;
            public Type MemberType => Property.PropertyType;
            public bool IsWritable => Property.SetMethod?.IsPublic ?? false;
        }

        public string Serialize(object instance)
            => new XDocument(Write(instance.GetType().Name, instance, typeof(object))).ToString();

        public T Deserialize<T>(TextReader reader)
            => (T)Read(XDocument.Load(reader).Root, typeof(T));

        private IEnumerable<Member> Members(Type type)
            => type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => x.GetMethod?.IsPublic == true && x.GetIndexParameters().Length == 0
                    && x.GetCustomAttribute<XmlIgnoreAttribute>() == null)
                .Select(x => new Member(x))
                .Where(x => specifications == null ? x.IsWritable : specifications.All(s => s.IsSatisfiedBy(x)));

        private static bool IsSimple(Type type)
            => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid);

        private XElement Write(string name, object value, Type declaredType)
        {
            var element = new XElement(name);
            var type = value.GetType();

            if (type != declaredType && Nullable.GetUnderlyingType(declaredType) != type)
            {
                element.SetAttributeValue(TypeAttribute, $"{type.FullName}, {type.Assembly.GetName().Name}");
            }

            if (IsSimple(type))
            {
                element.Value = ToText(value);
            }
            else if (value is IList list)
            {
                var itemType = ItemType(type);
                foreach (var item in list.Cast<object>().Where(x => x != null))
                {
                    element.Add(Write("Item", item, itemType));
                }
            }
            else
            {
                foreach (var member in Members(type))
                {
                    var memberValue = member.Property.GetValue(value);
                    if (memberValue != null)
                    {
                        element.Add(Write(member.Name, memberValue, member.MemberType));
                    }
                }
            }

            return element;
        }

        private object Read(XElement element, Type declaredType)
        {
            var typeName = element.Attribute(TypeAttribute)?.Value;
            var type = typeName != null ? Type.GetType(typeName, true) : declaredType;
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (IsSimple(type))
            {
                return FromText(element.Value, type);
            }

            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in element.Elements())
                {
                    list.Add(Read(item, ItemType(type)));
                }
                return list;
            }

            var children = element.Elements()
                .GroupBy(x => x.Name.LocalName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            // The constructor with the most parameters that all have an element of their name.
            var constructor = type.GetConstructors(constructorFlags)
                .Where(x => parameterizedContent || x.GetParameters().Length == 0)
                .OrderByDescending(x => x.GetParameters().Length)
                .FirstOrDefault(x => x.GetParameters().All(p => children.ContainsKey(p.Name)))
                ?? throw new InvalidOperationException($"No constructor of {type} fits the content.");

            var instance = constructor.Invoke(constructor.GetParameters()
                .Select(x => Read(children[x.Name], x.ParameterType)).ToArray());

            foreach (var member in Members(type).Where(x => x.IsWritable && children.ContainsKey(x.Name)))
            {
                member.Property.SetValue(instance, Read(children[member.Name], member.MemberType));
            }

            return instance;
        }

        private static Type ItemType(Type listType)
            => listType.IsArray ? listType.GetElementType() : listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);

        private static string ToText(object value)
        {
            switch (value)
            {
                case DateTime dateTime: return XmlConvert.ToString(dateTime, XmlDateTimeSerializationMode.RoundtripKind);
                case DateTimeOffset dateTimeOffset: return XmlConvert.ToString(dateTimeOffset);
                case TimeSpan timeSpan: return XmlConvert.ToString(timeSpan);
                case Enum _: return value.ToString();
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static object FromText(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(DateTime)) return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            if (type == typeof(DateTimeOffset)) return XmlConvert.ToDateTimeOffset(text);
            if (type == typeof(TimeSpan)) return XmlConvert.ToTimeSpan(text);
            if (type == typeof(Guid)) return Guid.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
