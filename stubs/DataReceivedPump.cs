// Stand-in for SerialPort.DataReceived, which the Windows runtime raises and Mono never does.
// Run as: mono launcher.exe <path of PicBootloaderUploader.exe>. It runs the program's own Main
// and, on a background thread as the Windows runtime does, raises DataReceived (SerialData.Chars)
// on each open SerialPort held in a field of an open form whenever bytes wait to be read.
// The tests start the same thread in their own host with DataReceivedPump.Start().
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

public static class DataReceivedPump
{
    const int POLL_MS = 30;

    [STAThread]
    static void Main(string[] args)
    {
        // The program's own assemblies (System.Resources.Extensions) lie beside it, not here.
        var folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            var path = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        var program = Assembly.LoadFrom(args[0]);
        Start();
        program.EntryPoint.Invoke(null, null);
    }

    public static void Start()
    {
        new Thread(Run) { IsBackground = true, Name = "DataReceived" }.Start();
    }

    static void Run()
    {
        const BindingFlags INSTANCE = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var raise = typeof(SerialPort).GetMethod("OnDataReceived", INSTANCE, null,
            new[] { typeof(SerialDataReceivedEventArgs) }, null);
        var chars = typeof(SerialDataReceivedEventArgs)
            .GetConstructor(INSTANCE, null, new[] { typeof(SerialData) }, null)
            .Invoke(new object[] { SerialData.Chars });
        while (true)
        {
            Thread.Sleep(POLL_MS);
            try
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                    foreach (var field in form.GetType().GetFields(INSTANCE))
                    {
                        var port = field.FieldType == typeof(SerialPort) ? (SerialPort)field.GetValue(form) : null;
                        if (port != null && port.IsOpen && port.BytesToRead > 0)
                            raise.Invoke(port, new[] { chars });
                    }
            }
            catch (Exception)
            {
                // A port closed or a form opened meanwhile: look again next time.
            }
        }
    }
}
