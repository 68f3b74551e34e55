using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace EasyReportWindowsServiceUserAccount
{
    /// <summary>
    /// What --install registers: EasyReportServiceUserAccount, started automatically under a user
    /// account that the installer asks for.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.User });
            Installers.Add(new ServiceInstaller { ServiceName = "EasyReportServiceUserAccount", DisplayName = "EasyReport Service (user account)", StartType = ServiceStartMode.Automatic });
        }
    }
}
