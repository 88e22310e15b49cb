using System;
using System.Windows.Forms;

namespace SynolixUI
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the action on the control's UI thread; directly when already there or when no
        /// handle exists yet (as in the form's constructor).
        /// </summary>
        public static void Invoke<T>(this T control, Action<T> action) where T : Control
        {
            if (control.InvokeRequired)
                control.Invoke((MethodInvoker)(() => action(control)));
            else
                action(control);
        }
    }
}
