/*
 * Exposes one shared instance of each import format lookup table through static read-only
 * properties. The default CashRegisterImportFormat constructor reads its defaults through them.
 */
namespace Shared
{
    public class CashRegistersImportFormatSettingsDictionary
    {
        /// <summary>
        /// Created once with the class, so each getter returns this same instance on every call.
        /// </summary>
        private static DelimetrTypes _delimetrTypes = new DelimetrTypes();
        private static DateTypes _dateTypes = new DateTypes();
        private static TimeTypes _timeTypes = new TimeTypes();
        private static FileExtensions _fileExtensions = new FileExtensions();

        public static DelimetrTypes DelimetrTypes
        {
            get { return _delimetrTypes; }
        }

        public static DateTypes DateTypes
        {
            get { return _dateTypes; }
        }

        public static TimeTypes TimeTypes
        {
            get { return _timeTypes; }
        }

        public static FileExtensions FileExtensions
        {
            get { return _fileExtensions; }
        }
    }
}
