/*
 * Runs frmMain as the program's main window on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace SENDEMAIL
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmMain());
        }
    }
}
