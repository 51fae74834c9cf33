/*
 * A node of the captured registry tree, holding child keys and named string values. Lookups scan
 * the lists in order and match names ignoring case, so of two entries differing only in case the
 * first wins. A null name matches nothing, because string.Equals with null is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// A registry key; names compare case-insensitively.
    /// </summary>
    public class TRegKey
    {
        public TRegKey(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public List<TRegKey> SubKeys { get; } = new List<TRegKey>();
        public List<TRegValue> Values { get; } = new List<TRegValue>();

        public string Value(string name)
        {
            TRegValue value;
            // A missing value reads as null, so callers such as the builder can copy it straight
            // into optional properties.
            return TryGetValue(name, out value) ? value.Text : null;
        }

        public bool TryGetValue(string name, out TRegValue value)
        {
            value = Values.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return value != null;
        }

        public bool TryGetSubKey(string name, out TRegKey key)
        {
            key = SubKeys.FirstOrDefault(k => k.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return key != null;
        }
    }
}
