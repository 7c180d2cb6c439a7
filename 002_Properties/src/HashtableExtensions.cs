/*
 * Extension methods that read a Hashtable value by key and convert it to a string, an int or a
 * float. When the key is absent they return the default.
 */
using System;
using System.Collections;

namespace ET1120
{
    /// <summary>Typed reads of the settings (Config) and register rows, with a default for a missing key.</summary>
    public static class HashtableExtensions
    {
        public static object Get(this Hashtable table, string key)
        {
            return table[key];
        }

        public static string GetString(this Hashtable table, string key)
        {
            // A missing key gives null.
            return table.GetString(key, null);
        }

        public static string GetString(this Hashtable table, string key, string defaultValue)
        {
            // Only an absent key gives the default. A key stored with a null value gives an empty
            // string from Convert.ToString.
            return table.ContainsKey(key) ? Convert.ToString(table[key]) : defaultValue;
        }

        public static int GetInt(this Hashtable table, string key, int defaultValue)
        {
            // Convert.ToInt32 rounds a double to the nearest integer, with ties going to even, so
            // 2.5 gives 2. A null value gives 0, and a non-numeric string throws.
            return table.ContainsKey(key) ? Convert.ToInt32(table[key]) : defaultValue;
        }

        public static float GetFloat(this Hashtable table, string key, float defaultValue)
        {
            return table.ContainsKey(key) ? Convert.ToSingle(table[key]) : defaultValue;
        }
    }
}
