using System;
using System.Collections.Generic;

namespace Lanrelia.Infrastructure
{
    /// <summary>
    /// One instance per type, registered at start and looked up by the view models.
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T>(T instance) => services[typeof(T)] = instance;

        public static T Get<T>() => (T)services[typeof(T)];
    }
}
