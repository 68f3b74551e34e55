/*
 * Maps sample dates, used as keys, to the date format patterns they follow, plus an "auto" entry.
 * The indexer goes from sample to pattern, GetKeyByValue goes back, and GetKeys lists the samples.
 */
using System.Collections.Generic;

namespace Shared
{
    public class DateTypes
    {
        #region Dictionary

        private static readonly Dictionary<string, string> _dictionary = new Dictionary<string, string>
        {
            {"20-12-15","dd-MM-yy"},
            {"2015/12/20", "yyyy/MM/dd"},
            {"20.12.2015", "dd.MM.yyyy"},
            {"12-20-2015", "MM-dd-yyyy"},
            {"20-12-2015", "dd-MM-yyyy"},
            {"20/12/2015", "dd/MM/yyyy"},
            {"2015-12-20", "yyyy-MM-dd"},
            {"12/20/2015", "MM/dd/yyyy"},
            {"12.20.2015", "MM.dd.yyyy"},
            {"auto", "auto"}
        };

        #endregion

        public string this[string index]
        {
            // Throws KeyNotFoundException for a sample that is not listed.
            get { return _dictionary[index]; }
        }

        public string GetKeyByValue(string value)
        {
            // Linear search that returns the first sample whose pattern matches exactly, or null
            // when none does, such as for "yy-MM-dd".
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
