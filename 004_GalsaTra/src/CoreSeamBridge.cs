/*
 * The seam between the app and the core. The app reaches the core's internal clients and stores
 * through the static classes of the CoreSeamBridge namespace (Json, Unread, Workspace, Roles,
 * NewProject, Account, Vault, ConfigSync, AuthClient), each member in the form the app calls it
 * and each doing its work through the core's own classes. This file holds the Json readers over
 * MiniJson and SeamCopy, which fills the app-facing result types of the other parts from the core's
 * own objects by field name; the other parts are in CoreSeamBridge.<Part>.cs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GalsaTra;

namespace CoreSeamBridge
{
    // The app's view of the core's JSON reader: parsed objects are Dictionary<string, object>,
    // arrays List<object>, numbers double; a missing key or another kind gives the default.
    internal static partial class Json
    {
        internal static Dictionary<string, object> ParseObject(string json) { return MiniJson.ParseObject(json); }
        internal static string Str(Dictionary<string, object> d, string key) { return MiniJson.Str(d, key); }
        internal static long Num(Dictionary<string, object> d, string key, long def = 0) { return MiniJson.Num(d, key, def); }
        internal static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) { return MiniJson.Obj(d, key); }
        internal static List<object> Arr(Dictionary<string, object> d, string key) { return MiniJson.Arr(d, key); }
        internal static string Q(string s) { return MiniJson.Q(s); }
    }

    // Fills a seam result type from the core object that answered: every field or property of the
    // seam type takes the same-named field or property of the core object. Nested seam types,
    // lists and string-keyed maps of them are copied the same way; enums become their names.
    // A member the core object lacks keeps its default.
    internal static class SeamCopy
    {
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static T Of<T>(object src) where T : class, new() { return (T)Convert(src, typeof(T)); }

        internal static List<T> List<T>(IEnumerable src) where T : class, new()
        {
            if (src == null) return null;
            var l = new List<T>();
            foreach (object o in src) l.Add(Of<T>(o));
            return l;
        }

        private static bool IsSeam(Type t) { return t.IsClass && t.Namespace == typeof(SeamCopy).Namespace && t != typeof(string); }

        private static object Convert(object v, Type to)
        {
            if (v == null) return null;
            Type from = v.GetType();
            if (to.IsAssignableFrom(from)) return v;
            Type under = Nullable.GetUnderlyingType(to) ?? to;
            if (under == typeof(string)) return from.IsEnum ? v.ToString() : System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            if (under.IsEnum) return v is string s ? Enum.Parse(under, s, true) : Enum.ToObject(under, v);
            if (under.IsPrimitive || under == typeof(decimal)) return System.Convert.ChangeType(v, under, System.Globalization.CultureInfo.InvariantCulture);
            if (to.IsGenericType && to.GetGenericTypeDefinition() == typeof(List<>) && v is IEnumerable items)
            {
                Type et = to.GetGenericArguments()[0];
                var l = (IList)Activator.CreateInstance(to);
                foreach (object o in items) l.Add(Convert(o, et));
                return l;
            }
            if (to.IsGenericType && to.GetGenericTypeDefinition() == typeof(Dictionary<,>) && v is IDictionary map)
            {
                Type[] a = to.GetGenericArguments();
                var d = (IDictionary)Activator.CreateInstance(to, map.GetType().GetProperty("Comparer")?.GetValue(map) is IEqualityComparer<string> c && a[0] == typeof(string) ? new object[] { c } : new object[0]);
                foreach (DictionaryEntry e in map) d[Convert(e.Key, a[0])] = Convert(e.Value, a[1]);
                return d;
            }
            if (IsSeam(to))
            {
                object o = Activator.CreateInstance(to);
                foreach (FieldInfo f in to.GetFields(Inst))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.Name.StartsWith("<", StringComparison.Ordinal)) continue;
                    if (Read(v, from, f.Name, out object x)) f.SetValue(o, Convert(x, f.FieldType));
                }
                foreach (PropertyInfo p in to.GetProperties(Inst))
                {
                    if (!p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                    if (Read(v, from, p.Name, out object x)) p.SetValue(o, Convert(x, p.PropertyType));
                }
                return o;
            }
            return System.Convert.ChangeType(v, under, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool Read(object v, Type from, string name, out object x)
        {
            FieldInfo f = from.GetField(name, Inst);
            if (f != null) { x = f.GetValue(v); return true; }
            PropertyInfo p = from.GetProperty(name, Inst);
            if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) { x = p.GetValue(v); return true; }
            x = null; return false;
        }
    }
}
