using System;
using System.Windows.Forms;

namespace SynolixUI
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the action on the UI thread of the control, or of its nearest parent with a handle
        /// (Mono answers InvokeRequired false for a control whose handle is not made yet, such as
        /// a hidden one); directly when already there or when no handle exists yet (as in the
        /// form's constructor).
        /// </summary>
        public static void Invoke<T>(this T control, Action<T> action) where T : Control
        {
            Control marshal = control;
            while (!marshal.IsHandleCreated && marshal.Parent != null)
                marshal = marshal.Parent;
            if (marshal.InvokeRequired)
                marshal.Invoke((MethodInvoker)(() => action(control)));
            else
                action(control);
        }
    }
}
