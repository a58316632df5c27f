// Stands in for Hermes' Util / UtilHashtable: "Key=Value;Key=Value" request data, looked up by key in any case.
using System;
using System.Collections;

namespace Hermes
{
    public class UtilHashtable : Hashtable
    {
        public UtilHashtable() : base(StringComparer.OrdinalIgnoreCase) { }

        public string GetDataValue(string key) { return this[key] as string; }
    }

    public static class Util
    {
        public static UtilHashtable PopulateHTDataWithDelimitedPairs(string data)
        {
            var ht = new UtilHashtable();
            foreach (string pair in data.Split(';'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) ht[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
            }
            return ht;
        }

        // a VSA agent GUID: digits only, at most 26 of them
        public static bool IsPridavexGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid) || guid.Length > 26) return false;
            foreach (char c in guid) if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
