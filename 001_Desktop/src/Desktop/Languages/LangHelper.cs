using System.Collections.Generic;

namespace Desktop.Languages
{
    /// <summary>
    /// The texts of one language of the program. A language whose texts are not translated here
    /// shows them in English; its My Devices name is the one the program gives that group.
    /// </summary>
    public class Language
    {
        public string Code;
        public string MyDevices;
        public string AllSensors = "All Sensors";
        public string AllCashRegisters = "All Cash Registers";
        /// <summary>
        /// Head of the last import note; lbLastImport[1] heads its duration.
        /// </summary>
        public string siMessage = "Last import";
        public string[] lbLastImport = { "Last import:", "Duration:" };
    }

    public static class LangHelper
    {
        private const string DefaultCode = "en";
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();

        public static Language CurrentLanguage { get; private set; }

        public static void LoadLanguages()
        {
            lock (languages) {
                languages.Clear();
                string[,] names = {
                    { "en", "My Devices" }, { "bg", "My Devices (Bulgarian)" }, { "fr", "My Devices (French)" },
                    { "de", "My Devices (German)" }, { "kz", "My Devices (Kazah)" }, { "lv", "Manas iekārtas" },
                    { "lt", "My Devices (Lithuanian)" }, { "ro", "My Devices (Romanian)" }, { "ru", "Мои устройства" },
                    { "sp", "My Devices (Spanish)" }, { "se", "Mina enheter" }, { "ua", "My Devices (Ukrainian)" },
                    { "ar", "أجهزتي" }
                };
                for (int i = 0; i < names.GetLength(0); i++) {
                    languages[names[i, 0]] = new Language { Code = names[i, 0], MyDevices = names[i, 1] };
                }
            }
        }

        /// <summary>
        /// An unknown code gives the default language, English.
        /// </summary>
        public static void SetLanguage(string code)
        {
            lock (languages) {
                Language lang;
                CurrentLanguage = languages.TryGetValue(code, out lang) ? lang : languages[DefaultCode];
            }
        }

        public static void SetLanguage()
        {
            SetLanguage(DefaultCode);
        }
    }

    /// <summary>
    /// The names of the device groups in the current language.
    /// </summary>
    public class Devices
    {
        public string MyDevices;
        public string AllSensors;
        public string AllCashRegisters;

        public Devices()
        {
            MyDevices = LangHelper.CurrentLanguage.MyDevices;
            AllSensors = LangHelper.CurrentLanguage.AllSensors;
            AllCashRegisters = LangHelper.CurrentLanguage.AllCashRegisters;
        }
    }
}
