/*
 * Two installers added to Installers split the work. The process installer sets the account the
 * service runs under, and the service installer sets its name, display name and start mode.
 * RunInstaller(true) lets installer tools find the class.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace EasyReportWindowsService
{
    /// <summary>
    /// What --install registers: EasyReportService, started automatically under LocalSystem.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "EasyReportService", DisplayName = "EasyReport Service", StartType = ServiceStartMode.Automatic });
        }
    }
}
