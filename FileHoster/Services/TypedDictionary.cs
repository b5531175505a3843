/*
 * Maps a type to one instance, keyed by the compile-time type argument of Set rather than the
 * runtime type of the object. Get returns default, which is null for reference types, when nothing
 * is stored. The class has no locking of its own; ServiceRegistry supplies it.
 */
using System;
using System.Collections.Generic;

namespace FileHoster.Services
{
    public class TypedDictionary<T>
    {
        private readonly Dictionary<Type, object> _types = new Dictionary<Type, object>();

        public void Set<TT>(TT impl) where TT : T
        {
            this._types[typeof(TT)] = impl;
        }

        public TS Get<TS>() where TS : T
        {
            object result;
            if (this._types.TryGetValue(typeof(TS), out result))
            {
                return (TS)result;
            }
            return default(TS);
        }

        public void Clear()
        {
            this._types.Clear();
        }
    }
}
