/*
 * Entry point: runs the Main form on a single-threaded apartment thread, as Windows Forms needs.
 */
using System;
using System.Windows.Forms;

namespace ET1120
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Main());
        }
    }
}
