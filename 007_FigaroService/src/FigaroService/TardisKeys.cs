using System;
using TardisLib;
using WelsaLor.Utilities;

namespace FigaroService
{
    /// <summary>
    /// Manages displaying or generating the Tardis key pair
    /// </summary>
    public class TardisKeys
    {
        /// <summary>
        /// Vales for command line argumets for controlling Tardis key pair
        /// </summary>
        private enum KeyMode
        {
            /// <summary>
            /// Invalid
            /// </summary>
            Invalid = -1,
            /// <summary>
            /// Show current keys
            /// </summary>
            ShowKeys,
            /// <summary>
            /// Remove all keys
            /// </summary>
            DelKeys,
            /// <summary>
            /// Generate keys (only if not present)
            /// </summary>
            GenKeys,
            /// <summary>
            /// Remove old keys and Generate new keys
            /// </summary>
            RegenKeys
        };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cs">Command line processor</param>
        public TardisKeys(CommandLineProcessor cs)
        {
            // The cast relies on GetMode returning the index of the matched argument, in the same
            // order as the KeyMode members, or -1 when none is given; reordering either list
            // changes which action runs.
            KeyMode kmode = (KeyMode)cs.GetMode("showKeys", "delKeys", "genKeys", "regenKeys");
            if (kmode == KeyMode.Invalid)
                return;

            // The key container name selects which stored key pair every action below works on.
            TardisServiceParameters tp = new TardisServiceParameters
            {
                KeyContainerName = "SYTATOTardisKey",
                ValidationPassword = "Encypted Value"
            };

            // Initialise Tardis
            TardisManager tm = new TardisManager(tp);

            switch (kmode)
            {
                case KeyMode.ShowKeys:
                    tm.GetKeyInformation(Console.Out);
                    break;

                case KeyMode.GenKeys:
                    // False leaves existing keys in place; RegenKeys passes true to replace them.
                    tm.GenerateKeys(false, Console.Out);
                    break;

                // Deletion writes its own message, since the machine details are not printed for
                // it.
                case KeyMode.DelKeys:
                    tm.DeleteKeys();
                    Console.WriteLine("Tardis keys deleted");
                    break;

                case KeyMode.RegenKeys:
                    tm.GenerateKeys(true, Console.Out);
                    break;
            }

            // Dont display for these
            if (kmode != KeyMode.DelKeys)
                Console.WriteLine("MachineName: " + Environment.MachineName + " MAC Address: " + UtilityFuncs.GetMacAddress(true));

            // Exits the whole process once any key action has run, so the service never starts in
            // that case; only an Invalid mode returns and lets startup continue.
            Environment.Exit(0);
        }
    }

}
