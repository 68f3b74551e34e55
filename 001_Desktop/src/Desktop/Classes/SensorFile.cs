/*
 * Describes a sensor by serial and name, and keeps a fixed lookup from sample number displays to
 * .NET composite format strings, readable by key or searched by value.
 */
namespace Desktop.Classes
{
    public class SensorFile
    {
        public string Serial { get; set; }
        public string Name { get; set; }
    }

    public class NumberTypes
    {
        /// <summary>
        /// In these values a comma right before the decimal point divides by 1000, so 7170 formats
        /// as "7K" with "{0:0,}K" and as "7.17K" (in the current culture's separator) with
        /// "{0:0,.00}K".
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _dictionary = new System.Collections.Generic.Dictionary<string, string>()
        {
            { "7170,3", "{0}" },
            { "7170", "{0:0}" },
            { "7K", "{0:0,}K" },
            { "7,17K",  "{0:0,.00}K" }
        };

        /// <summary>
        /// An unknown key throws KeyNotFoundException here, while GetKeyByValue returns null when
        /// no value matches.
        /// </summary>
        public string this[string index]{
            get {
                return _dictionary[index];
            }
        }

        public string GetKeyByValue(string value)
        {
            foreach (System.Collections.Generic.KeyValuePair<string,string> keyvalue in _dictionary)
            {
                if(keyvalue.Value == value)
                {
                    return keyvalue.Key;
                }
            }
            return null;
        }

        public System.Collections.Generic.List<string> GetKeys()
        {
            System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
            foreach (System.Collections.Generic.KeyValuePair<string, string> keyvalue in _dictionary)
            {
                keys.Add(keyvalue.Key);
            }
            return keys;
        }
    }
}
