/*
 * Controls one Windows service identified by ServiceName: it installs the service from an assembly
 * with the .NET installer, starts, stops and restarts it through ServiceController, and reports
 * its status. Installation first removes stale entries of the same name through WMI, and installs
 * only when the name cannot be resolved. SetStartMode goes straight to the service control manager
 * through advapi32 calls. It opens the manager and then the service, and closes both handles
 * afterwards.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Management;

namespace Sftp {
    internal class ServiceManager {
        public static string ServiceName = "SFTP Drive 2024";
        public static string ServiceDescription = "Example Systems Ltd. SFTP Drive 2024 Service";

        /// <summary>
        /// Passed for each ChangeServiceConfig setting that must stay as it is.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = uint.MaxValue;
        private const uint SERVICE_QUERY_CONFIG = 1;
        private const uint SERVICE_CHANGE_CONFIG = 2;
        private const uint SC_MANAGER_ALL_ACCESS = 983103;

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode, EntryPoint="ChangeServiceConfig")]
        public static extern bool ChangeServiceConfig(IntPtr p0, uint p1, uint p2, uint p3, string p4, string p5, IntPtr p6, [System.Runtime.InteropServices.In] char[] p7, string p8, string p9, string p10);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Auto, EntryPoint="OpenService")]
        private static extern IntPtr OpenService(IntPtr p0, string p1, uint p2);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true, ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode, EntryPoint="OpenSCManagerW")]
        public static extern IntPtr OpenSCManagerW(string p0, string p1, uint p2);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="CloseServiceHandle")]
        public static extern int CloseServiceHandle(IntPtr p0);

        /// <summary>
        /// Starts the service only from Stopped; a service that is pending or paused is left as it
        /// is.
        /// </summary>
        public static void InstallAndStart(string assemblyName) {
            if (!IsInstalled()) {
                InstallService(assemblyName);
            }
            ServiceController controller= new ServiceController(ServiceName);
            if (controller.Status == ServiceControllerStatus.Stopped) {
                controller.Start();
            }
        }

        /// <summary>
        /// Works like InstallAndStart but hands args to the service's start call.
        /// </summary>
        public static void InstallAndStartWithArgs(string assemblyName, string[] args) {
            if (!IsInstalled()) {
                InstallService(assemblyName);
            }
            ServiceController controller = new ServiceController(ServiceName);
            if (controller.Status == ServiceControllerStatus.Stopped) {
                controller.Start(args);
            }
        }

        public static void StopService() {
            ServiceController controller = new ServiceController(ServiceName);
            if (controller.Status == ServiceControllerStatus.Running) {
                controller.Stop();
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for the stop; WaitForStatus throws a timeout exception if the
        /// stop takes longer, and Start is then not reached. A service that is not Running is
        /// started directly.
        /// </summary>
        public static void RestartService() {
            ServiceController controller = new ServiceController(ServiceName);
            if (controller.Status == ServiceControllerStatus.Running) {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            controller.Start();
        }

        /// <summary>
        /// Any failure reading the status, such as the service not existing, is reported as
        /// Stopped, so IsStopped also returns true for a service that is not installed.
        /// </summary>
        public static ServiceControllerStatus GetStatus() {
            try {
                ServiceController controller = new ServiceController(ServiceName);
                return controller.Status;
            } catch {
                return ServiceControllerStatus.Stopped;
            }
        }

        public static bool IsRunning() {
            return GetStatus() == ServiceControllerStatus.Running;
        }

        public static bool IsStopped() {
            return GetStatus() == ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// Matches the exact, case-sensitive service name against every installed service.
        /// </summary>
        public static bool IsInstalled() {
            ServiceController[] scServices = ServiceController.GetServices();
            foreach (ServiceController scTemp in scServices) {
                if (scTemp.ServiceName == ServiceName) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reading ServiceName on the controller throws when no service of that name exists; only
        /// then does the catch run the installers in the named assembly.
        /// </summary>
        public static void InstallService(string assemblyName) {
            DeleteServiceRecords();
            ServiceController controller = new ServiceController(ServiceName);
            try {
                string name = controller.ServiceName;
            } catch {
                string[] cmdLine = {"/AssemblyName", assemblyName};
                ManagedInstallerClass.InstallHelper(cmdLine);
            }
        }

        /// <summary>
        /// Any exception from the uninstall is swallowed.
        /// </summary>
        public static void UninstallService(string assemblyName) {
            try {
                string[] cmdLine = { "/uninstall", "/AssemblyName", assemblyName };
                ManagedInstallerClass.InstallHelper(cmdLine);
            } catch (Exception) {
            }
        }

        public static void DeleteServiceRecords() {
            // 
            // Deletes service entries that remain although the service was supposed to be removed in its entirety.
            // 
            try {
                ManagementScope oManagementScope = new ManagementScope("root\\cimv2");
                // Backslashes and single quotes in the name are escaped so it fits inside the
                // quoted WQL string literal.
                SelectQuery oSelectQuery = new SelectQuery("Win32_Service", string.Format("Name='{0}'", ServiceName.Replace("\\", "\\\\").Replace("'", "\\'")));
                using (ManagementObjectSearcher oManagementObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery)) {
                    using (ManagementObjectCollection oObjectCollection = oManagementObjectSearcher.Get()) {
                        if (oObjectCollection != null) {
                            foreach (ManagementObject oManagementObject in oObjectCollection) {
                                // Deleting the WMI object removes the service entry; an empty
                                // result deletes nothing, and any error is ignored.
                                oManagementObject.Delete();
                            }
                        }
                    }
                }
            } catch (Exception) {
            }
        }

        public static void SetStartMode(ServiceStartMode startMode)
        {
            // If the manager or the service cannot be opened, the method returns without change
            // and closes whatever handle was already opened.
            IntPtr hScm = OpenSCManagerW(null, null, SC_MANAGER_ALL_ACCESS);
            if (hScm == IntPtr.Zero) {
                return;
            }
            // Adding rights 1 and 2 asks for both query and change of the configuration.
            IntPtr hService = OpenService(hScm, ServiceName, SERVICE_CHANGE_CONFIG + SERVICE_QUERY_CONFIG);
            if (hService == IntPtr.Zero) {
                CloseServiceHandle(hScm);
                return;
            }
            // The ServiceStartMode value is passed as the native start type (Automatic 2, Manual
            // 3, Disabled 4). The null strings and IntPtr.Zero leave the binary path, group, tag,
            // dependencies, account, password and display name unchanged.
            ChangeServiceConfig(hService, SERVICE_NO_CHANGE, (uint)startMode, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null);
            CloseServiceHandle(hService);
            CloseServiceHandle(hScm);
        }
    }
}
