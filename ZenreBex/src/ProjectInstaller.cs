using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ZenreBex
{
    /// <summary>
    /// Installer für installutil: richtet den Dienst unter dem Namen aus ServiceName der
    /// EprdEditService.exe.config ein.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(GetType().Assembly.Location);
            Installers.Add(new ServiceProcessInstaller() { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller()
            {
                ServiceName = config.AppSettings.Settings["ServiceName"].Value,
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}
