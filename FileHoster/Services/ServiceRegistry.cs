/*
 * Process-wide lookup of services by type, with one store per TT and each access guarded by a
 * lock. Entries are keyed by the type argument used at registration, so a service registered as
 * its concrete class is not found through an interface. Registering the same type again replaces
 * the earlier entry.
 */
using System;

namespace FileHoster.Services
{
    public static class ServiceRegistry<TT>
    {
        private static readonly TypedDictionary<TT> Services = new TypedDictionary<TT>();
        private static readonly object _lock = new object();

        public static void Register<T>(T service) where T : TT
        {
            lock (_lock)
            {
                Services.Set(service);
            }
        }

        public static T Get<T>() where T : TT
        {
            lock (_lock)
            {
                T result = Services.Get<T>();
                // A type that was never registered, or was registered as null, both end here.
                if (result == null) throw new ApplicationException($"'{typeof(T).FullName}' not registered");
                return result;
            }
        }
    }
}
