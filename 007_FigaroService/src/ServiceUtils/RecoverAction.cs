using System.ServiceProcess;

namespace ServiceUtils
{
    /// <summary>
    /// Service recovery actions
    /// </summary>
    public enum RecoverAction
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Restart
        /// </summary>
        Restart = 1,

        /// <summary>
        /// Reboot
        /// </summary>
        Reboot = 2,

        /// <summary>
        /// Run Command
        /// </summary>
        RunCommand = 3,
    };
}
