/*
 * Maps sample times, used as keys, to the time patterns they follow, with the same indexer,
 * reverse lookup and key list as DateTypes.
 */
using System.Collections.Generic;

namespace Shared
{
    public class TimeTypes
    {
        #region Dictionary

        /// <summary>
        /// The "seconds" value is not a standard pattern; CalculatePreview replaces it with a count
        /// since midnight such as 45678.
        /// </summary>
        private static readonly Dictionary<string, string> _dictionary = new Dictionary<string, string>
        {
            {"Seconds from 00:00:00", "seconds"},
            {"201540", "HHmmss"},
            {"20:15:40","HH:mm:ss"},
            {"08:15:40 AM","hh:mm:ss tt"}
        };

        #endregion

        public string this[string index]
        {
            get { return _dictionary[index]; }
        }

        public string GetKeyByValue(string value)
        {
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
