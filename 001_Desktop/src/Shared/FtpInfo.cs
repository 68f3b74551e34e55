/*
 * Holds one import source's kind, FTP login, password, host, directory, and Passive and Hidden
 * flags.
 */
using Desktop.Classes;

namespace Shared
{
    public class FtpInfo 
    {
        public AutoImportOptions Type;
        public string Login;
        public string Password;
        public string Host;
        public string Directory;
        public bool Passive;
        public bool Hidden;

        /// <summary>
        /// Builds a new instance on each read with only Type set, to Disabled.
        /// </summary>
        public static FtpInfo Default
        {
            get
            {
                FtpInfo info = new FtpInfo
                    {
                        Type = AutoImportOptions.Disabled
                    };

                return info;
            }
        }
    }
}
