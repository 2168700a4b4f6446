// Stand-in for Unity Localization's string-table entries and PseudoLocale. Only the members that the plugin and
// example/ call. The patched getters and GetLocalizedString are kept out of inlining so no caller bypasses Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.Localization.Tables
{
    public class TableEntry
    {
        protected string Data;
        protected TableEntry(string key, string data) { Key = key; Data = data; }
        public string Key { get; }
        public string LocalizedValue { [MethodImpl(MethodImplOptions.NoInlining)] get => Data; }
    }

    public class StringTableEntry : TableEntry
    {
        public StringTableEntry(string key, string value) : base(key, value) { }
        public string Value { [MethodImpl(MethodImplOptions.NoInlining)] get => Data; set => Data = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedString(IFormatProvider formatter, IList<object> args, Pseudo.PseudoLocale pseudoLocale)
        {
            return args == null || args.Count == 0 ? Value : string.Format(formatter, Value, args.ToArray());
        }
    }
}

namespace UnityEngine.Localization.Pseudo
{
    public class PseudoLocale { }
}
