/*
 * Opens a 640 by 420 window titled VparHtmlEditor with one VparHtmlEditor docked to fill it, and
 * runs it until it is closed.
 */
using System;
using System.Windows.Forms;
using VparControls;

namespace EditorExample
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form { Text = "VparHtmlEditor", Width = 640, Height = 420 };
            form.Controls.Add(new VparHtmlEditor { Dock = DockStyle.Fill });
            Application.Run(form);
        }
    }
}
