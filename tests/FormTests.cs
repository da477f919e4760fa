/*
 * Drives Form1 on the test thread against Python device processes linked at /dev paths, checking
 * both what the form logs and shows and what each device prints. A test links devices with Link,
 * shows the form, then waits with Until, which pumps Windows Forms messages so the form's handlers
 * run, as do the DataReceived events raised by the thread started in the static constructor.
 * Dispose runs the collected cleanup actions in reverse, so the form closes before the devices it
 * holds open are killed. Modal dialogs are answered from a timer that ticks inside their modal
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PicBootloaderUploader;
using Xunit;

// The tests share /dev, the stand-in ports and the display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in PIC (stubs/pic_bootloader.py) linked at a port, and what it printed.</summary>
sealed class Device : IDisposable
{
    readonly Process process;
    /// <summary>
    /// Filled on the process's output-reading thread and read on the test thread, so every access
    /// takes a lock on the list.
    /// </summary>
    readonly List<string> lines = new List<string>();
    public readonly string Port;

    /// <param name="greeting">A Python list of byte chunks to send in place of the usual greeting.</param>
    public Device(string port, string? greeting = null)
    {
        Port = port;
        // With greeting "[b'A']" this becomes "import pic_bootloader as p; p.GREETING = [b'A'];
        // p.main()"; the port follows -c as the script's argument.
        var code = "import pic_bootloader as p; " + (greeting == null ? "" : "p.GREETING = " + greeting + "; ") + "p.main()";
        process = new Process
        {
            StartInfo = new ProcessStartInfo("python3", $"-c \"{code}\" {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            }
        };
        // A null Data marks the end of output and is skipped.
        process.OutputDataReceived += (_, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        // Blocks until the device has printed "linked <port>", so the link exists before the test
        // shows the form and the form lists ports.
        FormTests.Until(() => Count("linked " + port) == 1, "device linked at " + port);
    }

    public int Count(string line) { lock (lines) return lines.Count(l => l == line); }
    /// <summary>
    /// The later of the "opened" and "closed" lines decides; with neither printed yet,
    /// LastOrDefault gives null and the port counts as closed.
    /// </summary>
    public bool IsOpen { get { lock (lines) return lines.LastOrDefault(l => l == "opened" || l == "closed") == "opened"; } }
    /// <summary>
    /// Keeps only the lines that start with "record " or "bad ", in the order the device printed
    /// them.
    /// </summary>
    public string[] Received { get { lock (lines) return lines.Where(l => l.StartsWith("record ") || l.StartsWith("bad ")).ToArray(); } }

    public void Dispose()
    {
        // SIGTERM, so that the device removes its link.
        Process.Start("kill", process.Id.ToString()).WaitForExit();
        // Waiting for exit means the link is gone before the next test lists ports in the shared
        // /dev.
        process.WaitForExit();
    }
}

public class FormTests : IDisposable
{
    /// <summary>
    /// Runs once, before the first test, so visual styles are set before any form exists and only
    /// one pump thread serves all tests.
    /// </summary>
    static FormTests()
    {
        ApplicationConfiguration.Initialize();
        DataReceivedPump.Start();
    }

    readonly List<Action> cleanup = new List<Action>();
    Form1 form = null!;

    public void Dispose()
    {
        // Reverse order closes the form before the devices that Link registered earlier are
        // disposed.
        for (int i = cleanup.Count - 1; i >= 0; i--) cleanup[i]();
    }

    Device Link(string port, string? greeting = null)
    {
        var device = new Device(port, greeting);
        cleanup.Add(device.Dispose);
        return device;
    }

    /// <summary>Shows Form1 as Program does; it opens the newest port listed.</summary>
    void Show()
    {
        form = new Form1();
        // The check covers tests that close the form themselves.
        cleanup.Add(() => { if (!form.IsDisposed) form.Close(); });
        form.Show();
    }

    /// <summary>
    /// Find searches nested controls too; Single throws if the name is missing or appears twice.
    /// </summary>
    T Control<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();
    string Log => Control<TextBox>("txtLog").Text;
    string Status => Control<TextBox>("txtStatus").Text;

    internal static void Until(Func<bool> done, string what)
    {
        var deadline = DateTime.Now.AddSeconds(15);
        // DoEvents lets the form's handlers and timers run on this thread while waiting; after 15
        // seconds the assertion fails the test.
        while (!done())
        {
            Assert.True(DateTime.Now < deadline, "timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        // Processes messages for the given time; tests use it to show that something does not
        // happen.
        Until(() => DateTime.Now > end, "time");
    }

    /// <summary>Presses a button whose click shows a dialog, and has answer handle that dialog
    /// from a timer that ticks inside the dialog's modal loop. Returns the dialog's title.</summary>
    string Press(string button, Action<Form> answer)
    {
        string? title = null;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, __) =>
        {
            // Any open form other than the main one is taken as the dialog; until one appears the
            // tick does nothing.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (dialog == null) return;
            // Stopped before answering so a later tick cannot handle the same dialog twice.
            timer.Stop();
            title = dialog.Text;
            answer(dialog);
        };
        cleanup.Add(timer.Dispose);
        timer.Start();
        // PerformClick returns only after the dialog closes; if the click shows no dialog, the
        // Until below times out.
        Control<Button>(button).PerformClick();
        Until(() => title != null, "a dialog from " + button);
        return title!;
    }

    string PressAndAcknowledge(string button) =>
        Press(button, box => box.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick());

    string ChooseFile(string path) => Press("btnOpen", dialog =>
    {
        // The file-name box is the one combo box with DropDown style.
        dialog.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        dialog.Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick();
    });

    static string WriteFile(params string[] lines)
    {
        // Each call overwrites the same file in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), "firmware.hex");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>A link in /dev whose pseudo-terminal is gone.</summary>
    void DeadLink(string port)
    {
        // The link is listed as a port, but opening it fails because its target does not exist.
        Process.Start("ln", "-s /dev/pts/gone " + port).WaitForExit();
        cleanup.Add(() => File.Delete(port));
    }

    void WaitReady() => Until(() => Status == "Bootloader Ready", "Bootloader Ready");

    [Fact]
    public void StartOpensTheFirstListedPort()
    {
        var device = Link("/dev/ttyUSB0");
        Show();
        Until(() => Log.Contains("Opened /dev/ttyUSB0 @ 115200."), "the port to open");
        Assert.Equal("Listening...", Status);
        Assert.Equal("/dev/ttyUSB0", Control<ComboBox>("cmbPorts").SelectedItem);
        Until(() => device.IsOpen, "the device to report the port opened");
    }

    [Fact]
    public void ListenShowsTheGreetingAndTurnsReady()
    {
        Link("/dev/ttyUSB0");
        Show();
        WaitReady();
        Assert.Contains(@"RX: BOOTLOADER READY\r\n", Log);
        // The greeting's control byte must appear in neither raw nor escaped form.
        Assert.DoesNotContain("\x11", Log);
        Assert.DoesNotContain(@"\x11", Log);
        Assert.Equal(System.Drawing.Color.LightGreen, Control<TextBox>("txtStatus").BackColor);
    }

    [Fact]
    public void ListenMatchesASplitPromptOnlyAndEscapesControlCharacters()
    {
        var split = Link("/dev/ttyUSB1", @"[b'BOOTLOA', b'DER READY\r\n']");
        // Linked last, so this port is the one the form opens first.
        Link("/dev/ttyUSB0", @"[b'boot\x07 v1\r\n']");
        Show();
        Until(() => Log.Contains(@"RX: boot\x07 v1\r\n"), "the text without prompt");
        // Status stays Listening, since this greeting carries no prompt.
        Pump(300);
        Assert.Equal("Listening...", Status);

        Control<ComboBox>("cmbPorts").SelectedItem = split.Port;
        WaitReady();
        // The split greeting is logged as two RX lines, yet the status turned ready, so the prompt
        // is matched across chunks.
        Assert.Contains("RX: BOOTLOA\r\n", Log);
        Assert.Contains(@"RX: DER READY\r\n", Log);
    }

    [Fact]
    public void OpenFileShowsTheChosenPath()
    {
        Link("/dev/ttyUSB0");
        Show();
        var path = WriteFile(":00000001FF");
        Assert.Equal("Select firmware (.hex)", ChooseFile(path));
        Assert.Equal(path, Control<TextBox>("txtFile").Text);
        Assert.Contains("File selected: " + path, Log);
    }

    [Fact]
    public void WriteSendsEveryRecordOfTheFile()
    {
        var records = Enumerable.Range(0, 17).Select(i =>
        {
            // For i = 0 the bytes sum to 65, so the checksum is (256 - 65) & 0xFF = 0xBF, giving
            // ":0100000040BF".
            var bytes = new[] { 1, 0, i, 0, 0x40 + i };
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + ((256 - bytes.Sum()) & 0xFF).ToString("X2");
        }).Concat(new[] { ":00000001FF" }).ToArray();
        // Trailing whitespace, a blank line and a comment line are mixed in; only the 18 records
        // (17 data plus end-of-file) must reach the device.
        var path = WriteFile(new[] { records[0] + "  \t", "", "; not a record" }.Concat(records.Skip(1)).ToArray());
        var device = Link("/dev/ttyUSB0");
        Show();
        WaitReady();
        ChooseFile(path);
        Control<Button>("btnWrite").PerformClick();
        // Neither a refresh nor another port may close the port under the upload.
        var refresh = Control<Button>("btnRefreshPorts");
        var ports = Control<ComboBox>("cmbPorts");
        // Checked right after the click, while the upload still runs.
        Assert.False(refresh.Enabled || ports.Enabled);
        Until(() => Status == "Upload done", "Upload done");
        Assert.True(refresh.Enabled && ports.Enabled);
        Until(() => device.Received.Length >= records.Length, "the device to take every record");
        Assert.Equal(records.Select(r => "record " + r), device.Received);
        Assert.Contains("Sent 16/18 lines...", Log);
        Assert.Contains("Sent total 18/18 lines.", Log);
    }

    [Fact]
    public void WriteRefusesWithoutPortOrFileAndFailsOnAFileWithoutRecords()
    {
        DeadLink("/dev/ttyUSB9");
        var device = Link("/dev/ttyUSB0");
        Show();
        WaitReady();
        // No file has been chosen yet.
        Assert.Equal("No file", PressAndAcknowledge("btnWrite"));

        ChooseFile(WriteFile("", "; no records here"));
        Assert.Equal("Upload error", PressAndAcknowledge("btnWrite"));
        Assert.Equal("Upload failed", Status);
        Assert.Contains("Upload error: File HEX vuoto o non valido.", Log);

        Control<ComboBox>("cmbPorts").SelectedItem = "/dev/ttyUSB9";
        // The dead link is now selected, so writing refuses for lack of a port.
        Assert.Equal("No COM", PressAndAcknowledge("btnWrite"));
        Pump(300);
        // None of the refused or failed writes sent anything to the device.
        Assert.Empty(device.Received);
    }

    [Fact]
    public void ChoosingAPortClosesTheOpenOneAndOpensIt()
    {
        DeadLink("/dev/ttyUSB9");
        var first = Link("/dev/ttyUSB1");
        var second = Link("/dev/ttyUSB0");
        Show();
        WaitReady();
        var ports = Control<ComboBox>("cmbPorts");
        ports.SelectedItem = first.Port;
        // Selecting an item closes the open port and opens the selected one.
        Until(() => !second.IsOpen && first.IsOpen, "the second port closed and the first opened");

        ports.SelectedItem = "/dev/ttyUSB9";
        Assert.Contains("Open error: ", Log);
        Assert.Equal("Closed", Status);
        // A failed open still leaves the earlier port closed.
        Until(() => !first.IsOpen, "the first port closed");
    }

    [Fact]
    public void RefreshListsANewPortAndKeepsTheChosenOneOpen()
    {
        var chosen = Link("/dev/ttyUSB0");
        Show();
        WaitReady();
        // Counts opens before the refresh, so the reopen it causes shows as a higher count.
        var opens = chosen.Count("opened");
        var added = Link("/dev/ttyUSB1");
        Control<Button>("btnRefreshPorts").PerformClick();
        var ports = Control<ComboBox>("cmbPorts");
        Assert.Contains(added.Port, ports.Items.Cast<string>());
        Assert.Equal(chosen.Port, ports.SelectedItem);
        Until(() => chosen.Count("opened") > opens && chosen.IsOpen, "the chosen port reopened");
        Pump(300);
        // The newly listed port is never opened.
        Assert.Equal(0, added.Count("opened"));
    }

    [Fact]
    public void ClosingTheWindowClosesThePort()
    {
        var device = Link("/dev/ttyUSB0");
        Show();
        WaitReady();
        form.Close();
        Until(() => !device.IsOpen, "the device to report the port closed");
    }
}
