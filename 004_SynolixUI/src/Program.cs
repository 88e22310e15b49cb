using System;
using System.Windows.Forms;

namespace SynolixUI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new SynolixUI());
        }
    }
}
