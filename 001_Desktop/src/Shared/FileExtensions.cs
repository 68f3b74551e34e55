/*
 * Maps uppercase extension names to lowercase extensions, offering the same three lookups as
 * DateTypes and TimeTypes.
 */
using System.Collections.Generic;

namespace Shared
{
    public class FileExtensions
    {
        #region Dictionary

        private static readonly Dictionary<string, string> _dictionary = new Dictionary<string, string>
        {
            {"TXT", "txt"},
            {"CSV", "csv"},
            {"XLSX", "xlsx"},
            {"EIP","eip"}
        };

        #endregion

        public string this[string index]
        {
            // Keys are case-sensitive: "txt" is not a key and throws KeyNotFoundException.
            get { return _dictionary[index]; }
        }

        public string GetKeyByValue(string value)
        {
            // Reverse lookup by linear scan; it returns null for an unmatched extension such as
            // "TXT".
            foreach (KeyValuePair<string, string> pair in _dictionary)
            {
                if (pair.Value == value)
                    return pair.Key;
            }
            return null;
        }

        public List<string> GetKeys()
        {
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, string> pair in _dictionary)
                keys.Add(pair.Key);
            return keys;
        }
    }
}
