/*
 * Drives DspMonitor's tray form through the Tray helper. Tests click menu items on the shared UI
 * thread and read private fields by reflection. They point the program at a Dsp process or an
 * unused port through the registry, broadcast registered window messages, and wait up to five
 * seconds for each expected effect.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DspMonitor's form as Main creates it, shown on the one thread that runs every tray's messages:
    /// Mono's Windows Forms posts to the thread that made its first control, and at times drops the
    /// quit message of a loop whose form is gone, so the loop runs on and a tray ends by Dispose.
    /// </summary>
    class Tray : IDisposable
    {
        /// <summary>
        /// Set each time the message loop ends, as the program's does on Exit.
        /// </summary>
        public static readonly AutoResetEvent LoopEnded = new AutoResetEvent(false);
        /// <summary>
        /// Shared by every Tray: invoking on it runs code on the loop thread, and it is created
        /// only once.
        /// </summary>
        static Control ui;

        public DspMonitor.DspMonitor Form;

        public Tray()
        {
            ui = ui ?? Start();
            ui.Invoke(new Action(() =>
            {
                // The form is created inside Invoke so that its handle belongs to the loop thread
                // rather than the test thread.
                Form = new DspMonitor.DspMonitor();
                Form.Show();
            }));
        }

        /// <summary>
        /// Starts the STA thread that creates the shared control and then pumps messages. It
        /// returns only after that control exists, so Invoke on it cannot fail for lack of a
        /// handle.
        /// </summary>
        static Control Start()
        {
            Control control = null;
            var started = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                control = new Control();
                // CreateControl forces the handle to exist now. Invoke needs a handle before it
                // can post to the thread.
                control.CreateControl();
                started.Set();
                while (true)
                {
                    // Application.Run without a form runs until Exit ends it. The loop then starts
                    // again, so later trays still get a message pump, and LoopEnded tells the
                    // Exits test that an Exit happened.
                    Application.Run();
                    LoopEnded.Set();
                }
            });
            // As a background thread it does not keep the test process alive after the tests
            // finish.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            started.WaitOne();
            return control;
        }

        /// <summary>
        /// Reads a private instance field of the form by name. An unknown name makes GetField
        /// return null, and GetValue on that then throws NullReferenceException.
        /// </summary>
        public object Field(string name) => typeof(DspMonitor.DspMonitor).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Form);

        public NotifyIcon Icon => (NotifyIcon)Field("_trayIcon");

        /// <summary>
        /// Tests compare this one pixel's red and green channels against 128 to tell the green icon
        /// from the red one.
        /// </summary>
        public Color IconColor => Icon.Icon.ToBitmap().GetPixel(16, 16);

        public Menu.MenuItemCollection Menu => ((ContextMenu)Field("_trayMenu")).MenuItems;

        /// <summary>
        /// BeginInvoke posts the click and returns at once. A handler that opens a modal dialog
        /// therefore does not block the test thread, which then finds the dialog with Dialog.
        /// Single throws if no item, or more than one, has that text.
        /// </summary>
        public void Click(string item) => Form.BeginInvoke(new Action(() => Menu.Cast<MenuItem>().Single(i => i.Text == item).PerformClick()));

        /// <summary>
        /// Waits up to five seconds for the program to open the dialog.
        /// </summary>
        public static Form Dialog(string type)
        {
            Form dialog = null;
            // The condition assigns dialog as a side effect, so when Until succeeds, dialog holds
            // the form it found.
            Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type)) != null);
            return dialog;
        }

        /// <summary>
        /// Checks the condition up to 51 times, sleeping 100 ms between checks, so it waits about 5
        /// s in all. It returns true on the first success and false if the check with tries at 0
        /// still fails.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            for (var tries = 50; !condition(); tries--)
            {
                if (tries == 0)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Cancels the form's token source, if it has one, before disposing the form on the
            // loop thread. The message loop itself keeps running for the next tray.
            ui.Invoke(new Action(() =>
            {
                (Field("_tokenSource") as CancellationTokenSource)?.Cancel();
                Form.Dispose();
            }));
        }
    }

    public class DspMonitorTests
    {
        const string config = @"HKEY_CURRENT_USER\SOFTWARE\EltaZa\DspMonitor\Config";
        /// <summary>
        /// The line the Dsp helper prints when the program asks the DSP to run reboot.
        /// </summary>
        const string reboot = "startExecutable /sbin/reboot 0";

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool SendNotifyMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        /// <summary>
        /// A window handle of -1 is HWND_BROADCAST, so every top-level window gets the message.
        /// RegisterWindowMessage gives the same id for the same string in every process, which is
        /// how the program and the test agree on it.
        /// </summary>
        static void Send(string message, int wParam) => Assert.True(SendNotifyMessage(new IntPtr(-1), RegisterWindowMessage(message), wParam, 0));

        public DspMonitorTests()
        {
            // xUnit builds a new instance for each test, so every test starts with monitoring off.
            // Otherwise monitoring could begin as soon as the form is created.
            Registry.SetValue(config, "EnableMonitoring", 0);
        }

        [Fact]
        public void StartsInTheTray()
        {
            // Nothing listens on 8123: this test only checks the address and port the proxy is
            // built from.
            Dsp.PointAt(8123);
            using (var tray = new Tray())
            {
                Assert.Equal("DSP Monitor", tray.Icon.Text);
                Assert.Equal(new[] { "About DspMonitor...", "-", "Report Problem...", "-", "Monitor DSP", "Reboot DSP...", "-", "Exit" }, tray.Menu.Cast<MenuItem>().Select(i => i.Text));
                Assert.True(tray.IconColor.G > 128 && tray.IconColor.R < 128);
                Assert.Equal("http://127.0.0.1:8123", ((CookComputing.XmlRpc.IXmlRpcProxy)tray.Field("_proxy")).Url);
            }
            // A port stored as a string.
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config", "ControlPort", "8124");
            using (var tray = new Tray())
                Assert.Equal("http://127.0.0.1:8124", ((CookComputing.XmlRpc.IXmlRpcProxy)tray.Field("_proxy")).Url);
        }

        [Fact]
        public void StartsNothingOnAnUnknownOption()
        {
            // Main runs on its own thread. The join proves it returns within 5 s instead of
            // entering a message loop.
            var main = new Thread(() => DspMonitor.DspMonitor.Main(new[] { "--bogus" }));
            main.Start();
            Assert.True(main.Join(5000));
        }

        [Fact]
        public void ShowsTheAboutBox()
        {
            using (var tray = new Tray())
            {
                tray.Click("About DspMonitor...");
                var about = Tray.Dialog("AboutBox");
                Assert.Contains(about.Controls.OfType<Label>(), label => label.Text.StartsWith("DspMonitor 1.0"));
                // The click runs through Invoke so that it happens on the thread that owns the
                // dialog.
                about.Invoke(new Action(() => ((Button)about.AcceptButton).PerformClick()));
                Assert.True(Tray.Until(() => !about.Visible));
            }
        }

        [Fact]
        public void ReportsAProblem()
        {
            // The program resolves its relative log paths against the current folder, so a fresh
            // temporary folder keeps its output apart from other runs.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var log = "TORBENIA" + Guid.NewGuid().ToString("N");
            // The GUID makes the log name unique, so the zip can be expected to hold exactly this
            // file and the description.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), log + "_1_of_1.tmp"), "log");
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config", "Payload", "Apps/TORBENIA/Tools/Custom/fsgapps.tar.gz");
            var logs = Path.Combine(folder, "Apps/TORBENIA/Tools/Tracking/Logs");
            var current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                using (var tray = new Tray())
                {
                    tray.Click("Report Problem...");
                    var report = Tray.Dialog("ErrorReport");
                    report.Invoke(new Action(() => ((Button)report.CancelButton).PerformClick()));
                    // An empty Invoke returns only after the form's thread has handled the earlier
                    // messages. The cancel has therefore fully run before the folder is checked.
                    tray.Form.Invoke(new Action(() => { }));
                    Assert.False(Directory.Exists(Path.Combine(folder, "Apps")));

                    tray.Click("Report Problem...");
                    report = Tray.Dialog("ErrorReport");
                    report.Invoke(new Action(() =>
                    {
                        report.Controls.OfType<RichTextBox>().Single().Text = "No answer";
                        ((Button)report.AcceptButton).PerformClick();
                    }));
                    // Done when the log folder is zipped and gone.
                    Assert.True(Tray.Until(() => Directory.Exists(logs) && Directory.GetDirectories(logs).Length == 0));
                }
                var zip = Directory.GetFiles(logs).Single();
                using (var archive = ZipFile.OpenRead(zip))
                {
                    // The zip must hold exactly the saved description and the temporary log file.
                    Assert.Equal(new[] { "description.rtf", log + "_1_of_1.tmp" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));
                    Assert.Contains("No answer", new StreamReader(archive.Entries.Single(e => e.Name == "description.rtf").Open()).ReadToEnd());
                }
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void MonitorsTheDsp()
        {
            // A free port with nothing listening makes the first getVersion fail, which turns the
            // icon red and shows the failure balloon.
            Dsp.PointAt(Dsp.FreePort());
            using (var tray = new Tray())
            {
                tray.Click("Monitor DSP");
                Assert.True(Tray.Until(() => tray.Icon.BalloonTipTitle == "Failed to communicate with DSP"));
                Assert.True(tray.IconColor.R > 128 && tray.IconColor.G < 128);
                // Turning monitoring on stores 1, and a later start reads that value back.
                Assert.Equal(1, Registry.GetValue(config, "EnableMonitoring", 0));
            }
            using (var dsp = new Dsp())
            {
                Dsp.PointAt(dsp.Port);
                // Monitoring resumes at the next start.
                using (var tray = new Tray())
                    Assert.True(dsp.Got("getVersion"));
            }
        }

        [Fact]
        public void RebootsTheDsp()
        {
            using (var dsp = new Dsp())
            {
                Dsp.PointAt(dsp.Port);
                using (var tray = new Tray())
                {
                    tray.Click("Reboot DSP...");
                    Assert.True(dsp.Got(reboot));
                }
            }
            // With nothing on this port, the reboot call must fail and show the balloon rather
            // than throw.
            Dsp.PointAt(Dsp.FreePort());
            using (var tray = new Tray())
            {
                tray.Click("Reboot DSP...");
                Assert.True(Tray.Until(() => tray.Icon.BalloonTipTitle == "Failed to communicate with DSP"));
            }
        }

        [Fact]
        public void Exits()
        {
            using (var tray = new Tray())
            {
                tray.Click("Exit");
                // Exit must end the message loop, which the loop thread signals through LoopEnded.
                Assert.True(Tray.LoopEnded.WaitOne(5000));
            }
        }

        [Fact]
        public void RebootsTheDspOnTheRebootMessage()
        {
            using (var dsp = new Dsp())
            {
                Dsp.PointAt(dsp.Port);
                using (var tray = new Tray())
                {
                    // A registered message with wParam 0 is enough to make the tray send the
                    // reboot call.
                    Send("{99F17610-775D-46A6-8A7A-0C342FDE3AA0}", 0);
                    Assert.True(dsp.Got(reboot));
                }
            }
        }

        [Fact]
        public void RebootsTheDspWhenTheWatchedProcessExits()
        {
            const string watch = "{7AEED9C9-CEE5-4C5F-BD1D-2FF33615A80F}";
            using (var dsp = new Dsp())
            {
                Dsp.PointAt(dsp.Port);
                using (var tray = new Tray())
                {
                    // Id 0 stops the watch.
                    var process = Process.Start("sleep", "2");
                    Send(watch, process.Id);
                    Send(watch, 0);
                    process.WaitForExit();
                    Thread.Sleep(1000);
                    // The watch was cleared before the process exited, so one second after the
                    // exit no reboot has come; the false argument checks once without waiting.
                    Assert.False(dsp.Got(reboot, false));

                    // A new id replaces the watch.
                    process = Process.Start("sleep", "1");
                    Send(watch, process.Id);
                    // The second send replaces the watch, so only the four-second process matters.
                    Send(watch, Process.Start("sleep", "4").Id);
                    process.WaitForExit();
                    Thread.Sleep(1000);
                    Assert.False(dsp.Got(reboot, false));
                    // Got waits up to 5 s. The four-second process ends about three seconds after
                    // the check above, and its exit brings the reboot.
                    Assert.True(dsp.Got(reboot));
                }
            }
        }
    }
}
