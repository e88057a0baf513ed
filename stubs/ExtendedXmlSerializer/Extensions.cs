// Stand-in for the ExtendedXmlSerializer package, which no registry here serves: the types and
// calls that DataStorageService makes, in the namespaces it names. See ConfigurationContainer.cs.
using ExtendedXmlSerializer.ContentModel.Members;
using ExtendedXmlSerializer.Core.Specifications;
using ExtendedXmlSerializer.ExtensionModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExtendedXmlSerializer
{
    public interface IExtendedXmlSerializer
    {
        /// <summary>
        /// The instance as XML text.
        /// </summary>
        string Serialize(object instance);

        T Deserialize<T>(TextReader reader);
    }
}

namespace ExtendedXmlSerializer.Core.Specifications
{
    public interface ISpecification<in T>
    {
        bool IsSatisfiedBy(T parameter);
    }
}

namespace ExtendedXmlSerializer.Core.Sources
{
    public class Items<T> : IEnumerable<T>
    {
        private readonly T[] items;

        public Items(params T[] items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ExtendedXmlSerializer.ContentModel.Members
{
    public interface IMember
    {
        string Name { get; }
        Type MemberType { get; }
    }

    /// <summary>
    /// When registered, a member is written when every specification holds for it; otherwise only
    /// writable properties are written.
    /// </summary>
    public interface IMemberSpecifications : IEnumerable<ISpecification<IMember>>
    {
    }
}

namespace ExtendedXmlSerializer.ExtensionModel.Content.Members
{
    /// <summary>
    /// Holds for members of a type that can be written as content: any but delegates and pointers.
    /// </summary>
    public sealed class IsValidMemberType : ISpecification<IMember>
    {
        public bool IsSatisfiedBy(IMember parameter)
            => !typeof(Delegate).IsAssignableFrom(parameter.MemberType) && !parameter.MemberType.IsPointer;
    }
}

namespace ExtendedXmlSerializer.ExtensionModel
{
    public interface IServiceRepository
    {
        IServiceRepository Register(Type service, Type implementation);
    }

    public interface IServices
    {
        /// <summary>
        /// An instance of the type registered for the service, its constructor's parameters
        /// resolved the same way; null when nothing is registered.
        /// </summary>
        object Get(Type service);
    }

    public interface ISerializerExtension
    {
        IServiceRepository Get(IServiceRepository parameter);

        void Execute(IServices parameter);
    }

    internal sealed class ServiceRepository : IServiceRepository, IServices
    {
        private readonly Dictionary<Type, Type> registrations = new Dictionary<Type, Type>();

        public IServiceRepository Register(Type service, Type implementation)
        {
            registrations[service] = implementation;
            return this;
        }

        public object Get(Type service)
        {
            if (!registrations.TryGetValue(service, out var implementation))
            {
                return null;
            }

            var constructor = implementation.GetConstructors().OrderByDescending(x => x.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(x => Get(x.ParameterType)).ToArray());
        }
    }
}

namespace ExtendedXmlSerializer.Core
{
    public static class ServiceRepositoryExtensions
    {
        /// <summary>
        /// Registers TTo for TFrom, and each concrete type its constructor takes as itself.
        /// </summary>
        public static IServiceRepository RegisterWithDependencies<TFrom, TTo>(this IServiceRepository repository) where TTo : TFrom
        {
            repository.Register(typeof(TFrom), typeof(TTo));

            foreach (var parameter in typeof(TTo).GetConstructors().SelectMany(x => x.GetParameters()))
            {
                if (!parameter.ParameterType.IsAbstract)
                {
                    repository.Register(parameter.ParameterType, parameter.ParameterType);
                }
            }

            return repository;
        }
    }
}
