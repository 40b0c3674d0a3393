using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Sftp
{
    /// <summary>
    /// Registers DriveMountService; ManagedInstallerClass.InstallHelper (ServiceManager) finds this
    /// installer in the program's assembly. The service runs this program with /service.
    /// </summary>
    [RunInstaller(true)]
    public class DriveServiceInstaller : Installer
    {
        public DriveServiceInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = ServiceManager.ServiceName;
            serviceInstaller.DisplayName = ServiceManager.ServiceName;
            serviceInstaller.Description = ServiceManager.ServiceDescription;
            // The service is installed when service mode is turned on, so it starts with the
            // system; /changeserviceconfig sets Manual when service mode is turned off.
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }

        /// <summary>
        /// The service's command line is the program's path followed by /service.
        /// </summary>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            Context.Parameters["assemblypath"] = "\"" + Context.Parameters["assemblypath"] + "\" /service";
            base.OnBeforeInstall(savedState);
        }
    }
}
