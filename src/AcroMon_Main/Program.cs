using System;
using System.Windows.Forms;
using SpikeUI_Main;

namespace AcroMon_Main
{
    static class Program
    {
        /// <summary>
        /// Start of AcroMon.exe: opens the main window with the option words joined by spaces.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainCaller(string.Join(" ", args)));
        }
    }
}
