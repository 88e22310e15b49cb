using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace ServiceUtils
{
    /// <summary>
    /// A ServiceInstaller that also sets the service's recovery actions and can start it once it is
    /// installed. Both are applied with the Windows sc tool.
    /// </summary>
    public class ServiceInstallerEx : ServiceInstaller
    {
        /// <summary>Seconds without failure after which the failure count is reset; -1 never.</summary>
        public int FailCountResetTime { get; set; }
        public string FailRebootMsg { get; set; }
        public string FailRunCommand { get; set; }
        public FailureAction[] FailureActions { get; set; }
        public bool StartOnInstall { get; set; }
        /// <summary>Milliseconds to wait for the service to reach Running after StartOnInstall.</summary>
        public int StartTimeout { get; set; }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            if (FailureActions != null && FailureActions.Length > 0)
            {
                // sc takes the delays in milliseconds; "reset= INFINITE" is not accepted, so -1
                // becomes the largest count of seconds.
                string[] scNames = { "\"\"", "restart", "reboot", "run" };
                string actions = string.Join("/", FailureActions.Select(a => scNames[(int)a.Type] + "/" + (a.Delay * 60000)));
                string reset = FailCountResetTime < 0 ? uint.MaxValue.ToString() : FailCountResetTime.ToString();
                Process sc = Process.Start("sc", string.Format("failure \"{0}\" reset= {1} reboot= \"{2}\" command= \"{3}\" actions= {4}",
                    ServiceName, reset, FailRebootMsg, FailRunCommand, actions));
                sc.WaitForExit();
            }
            if (StartOnInstall)
            {
                using (ServiceController controller = new ServiceController(ServiceName))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(StartTimeout));
                }
            }
        }
    }
}
