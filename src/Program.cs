/*
 * Starts the Windows Forms message loop with FPanel as the main window.
 */
using System;
using System.Windows.Forms;

namespace tcpCommandPanel
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FPanel());
        }
    }
}
