using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PicBootloaderUploader
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Null while no port is open; ClosePort always resets it, so readers must take a local
        /// copy.
        /// </summary>
        SerialPort? _port;
        CancellationTokenSource? _rxCts;
        /// <summary>
        /// These flow-control bytes are removed only from the log text, never from the receive
        /// buffer.
        /// </summary>
        private static readonly char XON = (char)0x11;
        private static readonly char XOFF = (char)0x13;
        private static readonly char ACK = (char)0x06;
        // === Parametri comunicazione ===
        const int BAUD = 115200;
        const Parity PAR = Parity.None;
        const int DATABITS = 8;
        const StopBits STOP = StopBits.One;
        const int READ_TIMEOUT_MS = 200;
        const int WRITE_DELAY_MS = 3;

        // Stringhe di riferimento stampate dal bootloader (TX verso PC)
        const string BOOT_PROMPT = "BOOTLOADER READY";
        private string _selectedHexPath = string.Empty;
        /// <summary>
        /// Filled on the DataReceived thread, read by the watcher and cleared on the UI thread, each
        /// under a lock on it. It is cleared only when a port opens, so text from an earlier port
        /// cannot trigger the prompt.
        /// </summary>
        private readonly StringBuilder _rxBuffer = new StringBuilder();

        public Form1()
        {
            InitializeComponent();
            this.Shown += (_, __) => RefreshPorts();
            this.FormClosing += Form1_FormClosing;
            btnOpen.Click += BtnOpen_Click;
            btnWrite.Click += BtnWrite_Click;
            btnRefreshPorts.Click += (_, __) => RefreshPorts();
            // Any selection change, including the ones RefreshPorts makes, closes the current port
            // and opens the newly selected one.
            cmbPorts.SelectedIndexChanged += (_, __) => TryOpenSelectedPort();

        }

        // === Utility GUI ===
        void Log(string msg)
        {
            if (txtLog == null) return;
            // DataReceived runs off the UI thread, so the append is marshalled. BeginInvoke does not
            // wait for the UI thread, which may be closing the port and waiting for this handler.
            if (txtLog.InvokeRequired) { txtLog.BeginInvoke(new Action(() => Log(msg))); return; }
            txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
        }

        void SetStatus(string text, bool ok)
        {
            if (txtStatus.InvokeRequired) { txtStatus.Invoke(new Action(() => SetStatus(text, ok))); return; }
            txtStatus.Text = text;
            txtStatus.BackColor = ok ? System.Drawing.Color.LightGreen : System.Drawing.Color.MistyRose;
        }

        void RefreshPorts()
        {
            var ports = SerialPort.GetPortNames();
            var prev = cmbPorts.SelectedItem as string;
            cmbPorts.Items.Clear();
            cmbPorts.Items.AddRange(ports);

            // Keep the previous port if it is still listed. Setting the selection raises
            // SelectedIndexChanged, which reopens it.
            if (!string.IsNullOrEmpty(prev) && ports.Contains(prev))
                cmbPorts.SelectedItem = prev;
            else if (ports.Length > 0)
                cmbPorts.SelectedIndex = 0;
        }
        void TryOpenSelectedPort()
        {
            // Close first so that at most one port is open at a time.
            ClosePort();
            var com = cmbPorts.SelectedItem as string;
            if (com == null) return;

            try
            {
                _port = new SerialPort(com, BAUD, PAR, DATABITS, STOP)
                {
                    Encoding = Encoding.ASCII,
                    ReadTimeout = READ_TIMEOUT_MS,
                    WriteTimeout = 2000,
                    NewLine = "\r\n"
                };
                // Clear and subscribe before Open so no early data is lost.
                lock (_rxBuffer) _rxBuffer.Clear();
                _port.DataReceived += Port_DataReceived;
                _port.Open();

                _rxCts = new CancellationTokenSource();
                // The watcher ends once the prompt is seen, or when ClosePort cancels its token.
                _ = Task.Run(() => WatchBootPromptAsync(_rxCts.Token)); // avvia watcher prompt

                SetStatus("Listening...", false);
                Log($"Opened {com} @ {BAUD}.");
            }
            catch (Exception ex)
            {
                SetStatus("Closed", false);
                Log("Open error: " + ex.Message);
                ClosePort();
            }
        }
        void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Local copy, because ClosePort can null the field while this handler runs.
                var sp = _port;
                if (sp == null) return;

                // A chunk can hold part of a line, so the prompt is searched for in the
                // accumulated buffer, not in the chunk.
                string chunk = sp.ReadExisting();
                if (string.IsNullOrEmpty(chunk)) return;

                // Filtra i byte di flow control per non intasare il log
                string filtered = chunk
                    .Replace(XON.ToString(), string.Empty)
                    .Replace(ACK.ToString(), string.Empty)
                    .Replace(XOFF.ToString(), string.Empty);

                // The unfiltered chunk is kept, so a prompt split across chunks is still matched.
                lock (_rxBuffer) _rxBuffer.Append(chunk); // il watcher cercherà il prompt qui dentro

                if (filtered.Length > 0)
                    Log("RX: " + MakePrintable(filtered));
            }
            catch
            {                
            }
        }

        async Task WatchBootPromptAsync(CancellationToken ct)
        {
            // Controlla ogni 50ms se nel buffer è comparso il prompt
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The whole buffer is rescanned every 50 ms, so the cost grows with the
                    // received text.
                    string text;
                    lock (_rxBuffer) text = _rxBuffer.ToString();
                    if (text.IndexOf(BOOT_PROMPT, StringComparison.Ordinal) >= 0)
                    {
                        SetStatus("Bootloader Ready", true);
                        break;
                    }
                }
                catch
                {
                }
                // Cancellation throws TaskCanceledException here, which ends the task.
                await Task.Delay(50, ct);
            }
        }

        // Rende printabili i control char per il log
        static string MakePrintable(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '\r') sb.Append("\\r");
                else if (ch == '\n') sb.Append("\\n");
                else if (char.IsControl(ch)) sb.Append("\\x").Append(((int)ch).ToString("X2"));
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        void BtnOpen_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Select firmware (.hex)",
                Filter = "Intel HEX|*.hex|All files|*.*",
                CheckFileExists = true
            };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            _selectedHexPath = ofd.FileName;
            txtFile.Text = _selectedHexPath;
            Log("File selected: " + _selectedHexPath);
        }
        async void BtnWrite_Click(object? sender, EventArgs e)
        {
            // Pre-check
            if (_port == null || !_port.IsOpen)
            {
                MessageBox.Show(this, "Apri una porta COM valida prima di scrivere.", "No COM",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_selectedHexPath) || !File.Exists(_selectedHexPath))
            {
                MessageBox.Show(this, "Seleziona un file .hex.", "No file",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ActiveControl = prgUpload;//remove focus from write button 
            // Blocks a second concurrent upload on the same port, and a refresh or port change that
            // would close the port under it.
            btnWrite.Enabled = btnRefreshPorts.Enabled = cmbPorts.Enabled = false;
            try
            {
                SetStatus("Uploading...", false);
                Log("Upload started.");

                // reset barra e rendila visibile
                prgUpload.Value = 0;
                prgUpload.Visible = true;
                // callback di progresso dalla task di upload
                var progress = new Progress<int>(pct =>
                {
                    // Niente Invoke necessario qui: Progress<T> cattura il SynchronizationContext di UI
                    prgUpload.Value = Math.Min(Math.Max(pct, prgUpload.Minimum), prgUpload.Maximum);
                });

                // Esegui l’upload del file .hex
                await WriteFirmwareAsync(_selectedHexPath, _port,
                                         progress,
                                         msg => Log(msg));

                SetStatus("Upload done", true);
                // The await resumed on the UI thread, so the direct append is fine. This line gets
                // no timestamp.
                txtLog.AppendText("\r\nUpload done\r\n");
                System.Media.SystemSounds.Asterisk.Play();
                txtLog.SelectionStart = txtLog.TextLength;
                txtLog.ScrollToCaret();
            }
            catch (Exception ex)
            {
                SetStatus("Upload failed", false);               
                Log("Upload error: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Upload error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnWrite.Enabled = btnRefreshPorts.Enabled = cmbPorts.Enabled = true;
                prgUpload.Visible = false;
                prgUpload.Value = 0;
                btnWrite.Focus();//go back to main use mfrom this butotn
            }
        }

        /// <summary>
        /// Invia il file .hex al PIC riga per riga (':...'), come fa un “ASCII sender”.
        /// </summary>
        static async Task WriteFirmwareAsync(
            string hexPath,
            SerialPort port,
            IProgress<int>? progress,    // (0..100)
            Action<string>? onLog = null)      // (log)
        {
            // Conto le righe valide per calcolare la %
            int total = 0;
            // The first pass only counts records for the percentage. The file is read twice, so it
            // must not change in between.
            foreach (var ln in File.ReadLines(hexPath))
                if (ln.Length > 0 && ln[0] == ':') total++;

            // A file with no ':' lines fails here and reaches the caller's catch.
            if (total == 0)
                throw new InvalidOperationException("File HEX vuoto o non valido.");

            int sent = 0;
            foreach (var raw in File.ReadLines(hexPath))
            {
                // Trailing whitespace, including a stray CR, is dropped so that only the port's
                // CRLF ends each record.
                var line = raw.TrimEnd();
                if (line.Length == 0 || line[0] != ':') continue;

                // A write that exceeds WriteTimeout (2000 ms) throws TimeoutException and aborts
                // the upload.
                port.Write(line);
                port.Write(port.NewLine);

                sent++;
                // Logs at 16, 32, 48… lines.
                if ((sent % 16) == 0) onLog?.Invoke($"Sent {sent}/{total} lines...");

                // % progresso
                int pct = (int)((sent * 100L) / total); // 0..100
                progress?.Report(pct);

                // This fixed delay alone paces the records.
                await Task.Delay(WRITE_DELAY_MS);
            }
            // garantisci a 100% a fine scrittura
            progress?.Report(100);

            onLog?.Invoke($"Sent total {sent}/{total} lines.");
        }
        void ClosePort()
        {
            try
            {
                _rxCts?.Cancel();
                if (_port != null)
                {
                    // Unsubscribe before Close so no handler runs on a disposed port.
                    _port.DataReceived -= Port_DataReceived;
                    if (_port.IsOpen) _port.Close();
                    _port.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even if Close throws, so the field never points at a disposed port.
                _port = null;
                SetStatus("Closed", false);
            }
        }

        void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            ClosePort();
        }

        private void Form1_Load(object? sender, EventArgs e)
        {
            RefreshPorts();
        }

        private void panel1_Paint(object? sender, PaintEventArgs e)
        {

        }
    }
}
