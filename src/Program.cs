/*
 * Runs the message loop around a CustomApplicationContext on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace RenreRa
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new CustomApplicationContext());
        }
    }
}
