/*
 * Walks an object graph recursively and hands each reachable reference-type object to an
 * IWalkVisitor. Dictionaries (their values) and other enumerables are walked item by item, with a
 * cap per collection. Objects of a type from the given mod assemblies have their instance fields
 * read by reflection, up the base types while those stay in the mod assemblies. A
 * reference-identity set stops revisits, and depth and visit limits bound the work. ModNames
 * chooses a mod label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace AchievementTracker
{
    internal sealed class ObjectWalk
    {
        private readonly IWalkVisitor _visitor;
        private readonly HashSet<Assembly> _modAsms;
        private readonly int _maxDepth;
        private readonly int _maxVisits;
        private readonly int _maxPerCollection;
        /// <summary>
        /// Compares by reference, so objects that override Equals are still tracked per instance
        /// and cycles end.
        /// </summary>
        private readonly HashSet<object> _seen = new HashSet<object>(ReferenceComparer.Instance);

        public ObjectWalk(IWalkVisitor visitor, HashSet<Assembly> modAsms, int maxDepth = 5, int maxVisits = 300000, int maxPerCollection = 20000)
        {
            _visitor = visitor;
            _modAsms = modAsms;
            _maxDepth = maxDepth;
            _maxVisits = maxVisits;
            _maxPerCollection = maxPerCollection;
        }

        public int Visits { get; private set; }

        /// <summary>
        /// Shares the set with Walk, so an object marked here is skipped by a later Walk, and the
        /// reverse.
        /// </summary>
        public bool FirstVisit(object o) => _seen.Add(o);

        public bool IsModType(Type t) => _modAsms.Contains(t.Assembly);

        /// <summary>
        /// Rejects primitives, enums, strings, decimals, dates, delegates, pointers and reflection
        /// objects. Walk also requires a class type.
        /// </summary>
        public static bool Worth(Type t) =>
            !t.IsPrimitive && !t.IsEnum && t != typeof(string) && t != typeof(decimal) && t != typeof(DateTime)
            && !typeof(Delegate).IsAssignableFrom(t) && !t.IsPointer && t != typeof(Type)
            && !typeof(MemberInfo).IsAssignableFrom(t);

        public void Walk(object v, string plugin, string source, int depth = 0)
        {
            if (v == null || depth > _maxDepth || Visits > _maxVisits) return;
            Type type = v.GetType();
            if (!type.IsClass || !Worth(type)) return;
            // Enter runs before the seen check, so the visitor sees every encounter of an object,
            // and returning false prunes that branch.
            if (!_visitor.Enter(v, plugin, source)) return;
            if (!_seen.Add(v)) return;
            Visits++;

            // Checked before IEnumerable because a dictionary also enumerates. Only values are
            // walked, keys never.
            if (v is IDictionary dict)
            {
                int n = 0;
                foreach (DictionaryEntry entry in dict)
                {
                    if (++n > _maxPerCollection) break;
                    Walk(entry.Value, plugin, source, depth + 1);
                }
                return;
            }

            if (v is IEnumerable seq)
            {
                int n = 0;
                foreach (object item in seq)
                {
                    if (++n > _maxPerCollection) break;
                    Walk(item, plugin, source, depth + 1);
                }
                return;
            }

            // Non-collection objects from other assemblies are counted as visits, but their fields
            // are not read.
            if (!IsModType(type)) return;

            // An owner reported by the visitor replaces the inherited source for this object's
            // fields.
            string owner = _visitor.SourceOf(v) ?? source;
            for (Type t = type; t != null && t != typeof(object) && IsModType(t); t = t.BaseType)
            {
                FieldInfo[] fields;
                try
                {
                    fields = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    // A type whose fields can't be listed is skipped, but its base types are still
                    // tried.
                    continue;
                }

                foreach (FieldInfo field in fields)
                {
                    // Filters on the declared field type. A field typed object passes here, and
                    // Walk then filters it by its runtime type.
                    if (!Worth(field.FieldType)) continue;
                    object value;
                    try
                    {
                        value = field.GetValue(v);
                    }
                    catch
                    {
                        continue;
                    }
                    Walk(value, plugin, owner, depth + 1);
                }
            }
        }
    }

    internal static class ModNames
    {
        public static string Pick(bool runtime, string sourceMod, string bundleOwner, string plugin)
        {
            // Outside runtime, a result is produced only when a bundle owner is known. Otherwise
            // the first non-null name wins.
            if (!runtime && bundleOwner == null) return null;
            return sourceMod ?? bundleOwner ?? plugin ?? "Unknown mod";
        }
    }

    internal sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();

        private ReferenceComparer() { }

        bool IEqualityComparer<object>.Equals(object a, object b) => ReferenceEquals(a, b);

        /// <summary>
        /// Ignores any GetHashCode override, which matches the ReferenceEquals test above.
        /// </summary>
        int IEqualityComparer<object>.GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }
}
