// Stand-in for the game's save system: Scribe reads and writes real XML files. Values use
// invariant text, IExposable objects are written deep with a Class attribute so that loading
// can build the same subclass again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
    public interface IExposable { void ExposeData(); }

    /// <summary>
    /// This stub has no cross-reference or post-load passes, unlike the game. Loading is one pass
    /// in LoadingVars.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    public enum LookMode { Undefined, Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        private static XmlDocument doc;
        internal static XmlNode cur;

        /// <summary>Writes the root object to an XML file under the given element name.</summary>
        public static void SaveTo(string path, string rootName, IExposable root)
        {
            doc = new XmlDocument();
            cur = doc.AppendChild(doc.CreateElement(rootName));
            mode = LoadSaveMode.Saving;
            try { root.ExposeData(); doc.Save(path); }
            finally { mode = LoadSaveMode.Inactive; cur = null; }
        }

        /// <summary>Reads an XML file written by SaveTo into the root object.</summary>
        public static void LoadFrom(string path, IExposable root)
        {
            doc = new XmlDocument();
            doc.Load(path);
            cur = doc.DocumentElement;
            mode = LoadSaveMode.LoadingVars;
            try { root.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; cur = null; }
        }

        internal static XmlElement Write(string label, string text)
        {
            var el = doc.CreateElement(label);
            if (text != null) el.InnerText = text;
            cur.AppendChild(el);
            return el;
        }

        internal static XmlElement Child(string label) => cur?[label];

        internal static string ToText(object v) => v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);

        internal static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s);
            return Convert.ChangeType(s, Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture);
        }

        internal static void WriteDeep(string label, IExposable obj)
        {
            var el = Write(label, null);
            if (obj == null) { el.SetAttribute("IsNull", "True"); return; }
            el.SetAttribute("Class", obj.GetType().AssemblyQualifiedName);
            var parent = cur; cur = el;
            try { obj.ExposeData(); } finally { cur = parent; }
        }

        internal static void ExposeInPlace(string label, IExposable obj)
        {
            if (mode == LoadSaveMode.Saving) { WriteDeep(label, obj); return; }
            var el = Child(label);
            if (el == null) return;
            var parent = cur; cur = el;
            try { obj.ExposeData(); } finally { cur = parent; }
        }

        internal static T ReadDeep<T>(XmlElement el)
        {
            if (el == null || el.GetAttribute("IsNull") == "True") return default;
            string cls = el.GetAttribute("Class");
            var obj = (IExposable)Activator.CreateInstance(string.IsNullOrEmpty(cls) ? typeof(T) : Type.GetType(cls, true), true);
            var parent = cur; cur = el;
            try { obj.ExposeData(); } finally { cur = parent; }
            return (T)obj;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                    Scribe.Write(label, Scribe.ToText(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var el = Scribe.Child(label);
                value = el == null ? defaultValue : (T)Scribe.FromText(el.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.WriteDeep(label, target);
            else if (Scribe.mode == LoadSaveMode.LoadingVars) target = Scribe.ReadDeep<T>(Scribe.Child(label));
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// Any mode other than Deep, Reference included, reads each item as text. The game resolves
        /// references by load ID in a later pass.
        /// </summary>
        private static IEnumerable<T> ReadItems<T>(XmlElement el, LookMode mode) =>
            el.ChildNodes.OfType<XmlElement>().Select(li => mode == LookMode.Deep
                ? Scribe.ReadDeep<T>(li)
                : (T)Scribe.FromText(li.InnerText, typeof(T)));

        private static void WriteItems<T>(string label, IEnumerable<T> items, LookMode mode)
        {
            var el = Scribe.Write(label, null);
            var parent = Scribe.cur; Scribe.cur = el;
            try
            {
                foreach (var item in items)
                {
                    if (mode == LookMode.Deep) Scribe.WriteDeep("li", (IExposable)item);
                    else Scribe.Write("li", Scribe.ToText(item));
                }
            }
            finally { Scribe.cur = parent; }
        }

        public static void Look<T>(ref List<T> list, string label, LookMode mode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving) { if (list != null) WriteItems(label, list, mode); }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var el = Scribe.Child(label);
                list = el == null ? null : ReadItems<T>(el, mode).ToList();
            }
        }

        public static void Look<T>(ref HashSet<T> set, string label, LookMode mode = LookMode.Undefined)
        {
            var list = set?.ToList();
            Look(ref list, label, mode);
            if (Scribe.mode == LoadSaveMode.LoadingVars) set = list == null ? null : new HashSet<T>(list);
        }

        /// <summary>
        /// Unlike the game, which nests keys and values under one element, this writes two sibling
        /// elements named label plus Keys and label plus Values. Their files are therefore laid out
        /// differently.
        /// </summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyMode, LookMode valueMode)
        {
            var keys = dict?.Keys.ToList();
            var values = dict?.Values.ToList();
            Look(ref keys, label + "Keys", keyMode);
            Look(ref values, label + "Values", valueMode);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                dict = keys == null || values == null ? null : keys.Zip(values, (k, v) => new { k, v }).ToDictionary(p => p.k, p => p.v);
        }
    }
}
