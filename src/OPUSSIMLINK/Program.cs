/*
 * Runs OpusForm as the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace OPUSSIMLINK
    {
    static class Program
        {
        [STAThread]
        static void Main()
            {
            Application.Run(new OpusForm());
            }
        }
    }
