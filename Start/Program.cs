/*
 * Entry point: starts visual styles and runs StartForm as the main form.
 */
using System;
using System.Windows.Forms;

namespace LanlaNor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new StartForm());
        }
    }
}
