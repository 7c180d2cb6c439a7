/*
 * Reads a JSON file, config.json in the working directory by default, and copies each top-level
 * key and value of the decoded object into this table, so that settings are looked up by key.
 */
using System;
using System.IO;
using System.Collections;

namespace ET1120
{
    public class Config : Hashtable
    {
        public Config(String configFile)
        {
            using (StreamReader streamReader = new StreamReader(configFile))
            {
                Hashtable data = (Hashtable)Procurios.Public.JSON.JsonDecode(streamReader.ReadToEnd());

                IDictionaryEnumerator it = data.GetEnumerator();
                while (it.MoveNext())
                {
                    Add(it.Key, it.Value);
                }
            }
        }

        public Config()
            : this("config.json")
        {
        }
    }
}
