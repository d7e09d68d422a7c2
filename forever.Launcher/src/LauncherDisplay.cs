/*
 * Starts a separate STA thread that runs a WinForms message loop and waits until its window is
 * shown. It then redirects Console.Out and Console.Error so that each line written with
 * WriteLine(string) is added, with a UTC timestamp, to a per-process UTF-8 log file and replaces
 * the status label text. Lines on the error stream also open a modal message box, which blocks the
 * writing thread until it is dismissed. Dispose closes the window on its own thread, waits for
 * that thread to end, and then closes the log.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using forever.RuntimeSupport;
namespace forever.Launcher;
// The launcher owns the short moment from process start until the selected client
// exists. It keeps one real Windows window open and mirrors every normally
// printed or failed launcher message.
sealed class LauncherDisplay : IDisposable
{
    readonly StreamWriter log;
    readonly Form window;
    readonly Label status;
    readonly Thread thread;

    /// <summary>
    /// Comes from the AssemblyMetadata entry keyed "Channel" and falls back to "release". It names
    /// the log subdirectory and appears in the first status text.
    /// </summary>
    public static string Channel => typeof(LauncherDisplay).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "Channel")?.Value ?? "release";

    public LauncherDisplay()
    {
        var directory = Path.Combine(RuntimePaths.ConfigurationDirectory(), "launcher-logs", Channel);
        Directory.CreateDirectory(directory);
        // The UTC timestamp and process id keep launches that start in the same second from
        // sharing one file. AutoFlush keeps lines on disk if the process ends abruptly.
        log = new StreamWriter(Path.Combine(directory,
            $"launcher-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log"), false, System.Text.Encoding.UTF8)
            { AutoFlush = true };

        // The thread assigns form and label before Shown fires, so reading them after Wait sees
        // both set.
        using var ready = new ManualResetEventSlim();
        Form? form = null;
        Label? label = null;
        thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            form = new Form
            {
                Text = "FOREVER",
                BackColor = Color.Black,
                ForeColor = Color.White,
                ClientSize = new Size(640, 280),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedSingle,
                MaximizeBox = false,
                ControlBox = false,
                AutoScaleMode = AutoScaleMode.Dpi
            };
            form.Controls.Add(new Label
            {
                Text = "FOREVER",
                Font = new Font("Segoe UI", 40, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 150
            });
            label = new Label
            {
                Text = "Startet ... (" + Channel + ")",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(20),
            };
            form.Controls.Add(label);
            label.BringToFront();
            form.Shown += (_, _) => ready.Set();
            Application.Run(form);
        }) { IsBackground = true, Name = "Launcher display" };
        // WinForms needs a single-threaded apartment, and the apartment state must be set before
        // Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        window = form!;
        status = label!;

        // Redirection comes last because Write uses window and status, which exist only after Wait
        // returns.
        Console.SetOut(new DisplayWriter(this, false));
        Console.SetError(new DisplayWriter(this, true));
    }

    sealed class DisplayWriter(LauncherDisplay display, bool error) : TextWriter
    {
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        public override void WriteLine(string? value) => display.Write(value ?? "", error);
    }

    private void Write(string message, bool error)
    {
        // Writers on several threads may log at once, and the lock keeps their lines from
        // interleaving.
        lock (log)
        {
            log.WriteLine($"{DateTime.UtcNow:O} {(error ? "ERROR " : "")}{message}");
        }
        // BeginInvoke posts the label update to the UI thread without blocking, while the error
        // box uses Invoke and waits for the user.
        window.BeginInvoke(new Action(() => status.Text = message));
        if (error)
            window.Invoke(() => MessageBox.Show(window, message, "FOREVER", MessageBoxButtons.OK, MessageBoxIcon.Error));
    }

    public void Hide() => window.Invoke(new Action(window.Hide));

    public void Dispose()
    {
        // Closing the form ends Application.Run, so Join returns; the log is disposed last so
        // messages written before that still reach the file.
        window.Invoke(new Action(window.Close));
        thread.Join();
        log.Dispose();
    }
}
