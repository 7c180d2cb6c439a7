/*
 * Loads a JSON file, config.json unless another path is given, and copies each top-level key and
 * value of the decoded JSON object into this Hashtable.
 */
using System.Collections;
using System.IO;

namespace ET1120
{
    public class Config : System.Collections.Hashtable
    {
        public Config(string configFile) {
            using (StreamReader r = new StreamReader(configFile)) {

                string s = r.ReadToEnd();
                Hashtable json = (Hashtable)Procurios.Public.JSON.JsonDecode(s);
                var e = json.GetEnumerator();
                while (e.MoveNext()) {
                    Add(e.Key, e.Value);
                }
            }
        }
        public Config()
            : this("config.json") { }
    }
}
