/*
 * Sets up the app's standard configuration, then runs the main form until it closes, on an STA
 * thread.
 */
using System;
using System.Windows.Forms;

namespace PicBootloaderUploader
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
