/*
 * Maps each known type to a short alias and back, so serialized $type values name types without
 * namespace or assembly. Aliases come from GetTypeAlias and must be unique across the given types.
 * Types outside the set fall back to the default Newtonsoft binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace ALBELOR.ES;

internal sealed class KnownTypesBinder : DefaultSerializationBinder
{
    private readonly BiDirectionalDictionary<string, Type> KnownTypes = new();

    public KnownTypesBinder(IEnumerable<Type> types)
    {
        foreach (var type in types)
        {
            // Listing the same type twice is allowed; two types sharing a simple name, such as two
            // types named Order in different namespaces, throw here.
            var alias = GetTypeAlias(type);
            if (KnownTypes.TryGetValue(alias, out var ot))
            {
                if (ot != type)
                {
                    throw new Exception($"conflicting types with same primary name {alias}: {type.FullName} {ot.FullName}");
                }
            }
            else
            {
                KnownTypes.Add(alias, type);
            }
        }
    }

    /// <summary>
    /// Uses simple names only: int gives Int32, int? gives Nullable'Int32, and
    /// Dictionary&lt;string, List&lt;int&gt;&gt; gives Dictionary&lt;String,List&lt;Int32&gt;&gt;.
    /// </summary>
    public static string GetTypeAlias(Type type)
    {
        var name = type.Name;
        if (type.IsGenericType)
        {
            if (type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                name = "Nullable'" + type.GetGenericArguments().Single().Name;
            }
            else
            {
                int index = name.IndexOf('`');
                name = name[..index];
                name += "<" + string.Join(',', type.GetGenericArguments().Select(GetTypeAlias)) + ">";
            }
        }
        return name;
    }

    public override void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
    {
        // A null assembly name makes the written $type just the alias.
        if (KnownTypes.TryGetValue(serializedType, out var alias))
        {
            assemblyName = null;
            typeName = alias;
        }
        else
        {
            base.BindToName(serializedType, out assemblyName, out typeName);
        }
    }

    public override Type BindToType(string? assemblyName, string typeName)
    {
        // Aliases are looked up first; any other name goes through default type resolution.
        if (KnownTypes.TryGetValue(typeName, out var t))
        {
            return t;
        }
        return base.BindToType(assemblyName, typeName);
    }

    /// <summary>
    /// Two dictionaries kept in step; the TryGetValue overloads are chosen by key type, so T1 and
    /// T2 must differ.
    /// </summary>
    private class BiDirectionalDictionary<T1, T2> where T1 : notnull
                                                  where T2 : notnull
    {
        private readonly Dictionary<T1, T2> First = [];
        private readonly Dictionary<T2, T1> Second = [];

        public void Add(T1 val1, T2 val2)
        {
            First.Add(val1, val2);
            Second.Add(val2, val1);
        }

        public bool TryGetValue(T1 key, out T2 value) => First.TryGetValue(key, out value!);
        public bool TryGetValue(T2 key, out T1 value) => Second.TryGetValue(key, out value!);
    }
}
