/*
 * Runs a single-instance system-tray application that polls a DSP daemon over XML-RPC and reboots
 * the DSP on request. Main keeps to one instance through a named mutex, and a later launch with
 * the reboot switch broadcasts a registered window message that the running instance's WndProc
 * turns into a reboot call. The constructor builds the tray menu, and OnLoad creates the XML-RPC
 * proxy and, if the saved registry flag is set, starts a background polling task whose Progress
 * reports recolor the tray icon and show balloon tips. A second registered message lets another
 * program name a process whose exit triggers a reboot, and the report command packs temp log files
 * into a zip.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DspMonitor.Common;
using DspMonitor.Properties;
using CookComputing.XmlRpc;
using System.Threading;
using System.Drawing;
using System.Diagnostics;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;
using CommandLine;

namespace DspMonitor
{
    public class DspMonitor : Form
	{
		private const string applicationMutexGUID = "{01E48C71-B089-4095-9580-1EB6D66B2D5B}";
		private const string rebootMessageGUID = "{99F17610-775D-46A6-8A7A-0C342FDE3AA0}";
        private const string processWatchMessageGUID = "{7AEED9C9-CEE5-4C5F-BD1D-2FF33615A80F}";
        private const string configKey = @"HKEY_CURRENT_USER\SOFTWARE\EltaZa\DspMonitor\Config\";
		private const string enableMonitoringValueName = @"EnableMonitoring";

		/// <summary>
		/// Created already owned, and Main then tests it with a zero timeout, so a later launch
		/// finds it held by the first instance and does not start a second tray icon.
		/// </summary>
		private static Mutex mutex = new Mutex(true, applicationMutexGUID);
		/// <summary>
		/// RegisterWindowMessage returns the same ID in every process for the same string, so the
		/// sending launch and the running instance agree on the message ID.
		/// </summary>
		private static uint rebootMessageID = RegisterWindowMessage(rebootMessageGUID);
        private static uint processWatchMessageID = RegisterWindowMessage(processWatchMessageGUID);

        /// <summary>
        /// Process whose exit triggers a DSP reboot; it is set and replaced through the
        /// process-watch message in WndProc.
        /// </summary>
        private Process watchedProcess;

        #region User32 Helper Functions
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern uint RegisterWindowMessage(string lpString);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool SendNotifyMessage(IntPtr hWnd, uint msg, int wParam, int lParam);
		#endregion
		
		NotifyIcon _trayIcon;
		ContextMenu _trayMenu;
		CancellationTokenSource _tokenSource;
		/// <summary>
		/// XML-RPC client created in InitXmlRpc during OnLoad and used by the polling task, the
		/// menu commands and the window messages, so it must exist before monitoring starts.
		/// </summary>
		ITorbeniaDaemon _proxy;

		#region Program Entry Point
		[STAThread]
		public static void Main(string[] args)
		{
            var options = new Options();
            // When argument parsing fails, nothing runs.
            if (CommandLine.Parser.Default.ParseArguments(() => options, args).Tag == ParserResultType.Parsed) 
            { 
		        if (mutex.WaitOne(TimeSpan.Zero, true)) {
			        Application.EnableVisualStyles();
			        Application.SetCompatibleTextRenderingDefault(false);
			        Application.Run(new DspMonitor());
						
			        mutex.ReleaseMutex();
		        }
		        else {
			        if (options.Reboot) {
				        // Handle -1 broadcasts to all top-level windows, so the running instance's
				        // hidden form receives it in WndProc; SendNotifyMessage does not wait for
				        // the receivers.
				        if (!SendNotifyMessage(new IntPtr(-1), rebootMessageID, 0, 0)) {
					        MessageBox.Show("SendNotifyMessage failed");
				        }
			        }
		        }
            }
        }
		#endregion
		
		public DspMonitor() {
			InitializeComponent();
			this._trayMenu = new ContextMenu();
			this._trayMenu.MenuItems.Add("About DspMonitor...", OnAboutCommand);
			this._trayMenu.MenuItems.Add("-");
			this._trayMenu.MenuItems.Add("Report Problem...", OnReportProblemCommand);
			this._trayMenu.MenuItems.Add("-");
			// OnLoad finds this item by its text, so the two strings must stay equal.
			var enableMonitoring = new MenuItem("Monitor DSP", OnMonitorDspCommand);
			
			try {
				// Read a previously saved value from the registry
				enableMonitoring.Checked = ((int)Registry.GetValue(configKey, enableMonitoringValueName, false)) != 0;
			}
			catch (Exception e) {
				// A missing key gives null and a missing value gives the boxed false default, and
				// neither casts to int, so both land here and a DWORD default is written for the
				// next start.
				Debugger.Log(0, "exception", string.Format("{0}\n", e.Message));
				Registry.SetValue(configKey, enableMonitoringValueName, false, RegistryValueKind.DWord);
			}

			this._trayMenu.MenuItems.Add(enableMonitoring);
			this._trayMenu.MenuItems.Add("Reboot DSP...", OnResetDspCommand);
			this._trayMenu.MenuItems.Add("-");
			this._trayMenu.MenuItems.Add("Exit", OnExit);

			this._trayIcon = new NotifyIcon();
			this._trayIcon.Text = "DSP Monitor";
			this._trayIcon.Icon = new Icon(Resources.nomask_green, 40, 40);
			this._trayIcon.ContextMenu = this._trayMenu;
			this._trayIcon.Visible = true;
		}

        private void OnReportProblemCommand(object sender, EventArgs e)
        {
            var form = new ErrorReport();

            if (form.ShowDialog() == DialogResult.OK)
            {
                // The folder must exist before the description is saved, and the logs must be
                // moved in before the folder is zipped and deleted.
                string path = CreateLogFolder();

                form.SaveFile(Path.Combine(path, "description.rtf"));
                MoveLogFiles(path);
                ZipLogDirectory(path);
            }
            form.Dispose();
        }

        private void ZipLogDirectory(string path)
        {
            // The archive goes beside the folder, not inside it, because the folder is zipped and
            // then deleted; with folder ...\Logs\<timestamp> the archive is
            // ...\Logs\<timestamp>.zip.
            var sourcePath = Path.GetDirectoryName(path);
            var filename = Path.GetFileName(path) + ".zip";
            var archivePath = Path.Combine(sourcePath, filename);

            // The last argument puts the folder itself in the archive as its top entry.
            System.IO.Compression.ZipFile.CreateFromDirectory(path, archivePath, System.IO.Compression.CompressionLevel.Fastest, true);
            Directory.Delete(path, true);
        }

        private void MoveLogFiles(string path)
        {
            var tempPath = Path.GetTempPath();
            // The wildcard preselects the files, and the regex then keeps only names with hex
            // digits and the num_of_total part, which the sort below needs.
            var files = Directory.GetFiles(tempPath, "TORBENIA*.tmp");
            var pattern = new Regex(@"TORBENIA[a-fA-F0-9]+_(?<num>\d+)_of_(?<total>\d+).tmp$");

            // Sorts by the second '_' field, the "num" part of the name; with
            // "TORBENIAab12_3_of_5.tmp" that field is 3. Sorting happens before the moves, and
            // each file keeps its name.
            foreach (var x in files.Where(x => pattern.IsMatch(x)).OrderBy(x => int.Parse(Path.GetFileName(x).Split('_')[1]))) {
                var fn = Path.GetFileName(x);
                File.Move(x, Path.Combine(path, fn));
            }
        }

        private string CreateLogFolder()
        {
            // The default is used when the value or its key is missing; the path is built from its
            // directory, not from the file it names.
            var payload = (string)(Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config\", "Payload", null) ?? @"C:\TORBENIA\Tools\Custom\fsgapps.tar.gz");
            var parts = Path.GetDirectoryName(payload).Split(Path.DirectorySeparatorChar);
            string path = "";

            foreach (var part in parts)
            {
                // A drive part such as "C:" gets a separator added, since Path.Combine("C:", "x")
                // yields the drive-relative "C:x".
                if (part.EndsWith(Path.VolumeSeparatorChar.ToString()))
                {
                    path = Path.Combine(path, part + Path.DirectorySeparatorChar);
                }
                else {
                    path = Path.Combine(path, part);
                }

                // Stops at the first folder named torbenia, case-insensitive, so logs go under
                // that root; with no such folder the whole payload directory is used.
                if (part.ToLower() == "torbenia")
                {
                    break;
                }
            }

            // With a payload of C:\A\torbenia\Custom\pkg.tar.gz the loop builds C:\A\torbenia, and
            // logs go to C:\A\torbenia\Tools\Tracking\Logs plus the timestamp folder; the
            // timestamp format has no colons, so it is a valid folder name.
            path = Path.Combine(path, "Tools", "Tracking", "Logs", DateTime.Now.ToString("yyyy-MM-ddTHHmmss"));
            Directory.CreateDirectory(path);

            return path;
        }

        #region Form Lifetime Management

        protected override void OnLoad(EventArgs e) 
		{
			// The form stays hidden and off the taskbar, so only the tray icon shows.
			this.Visible = false;
			this.ShowInTaskbar = false;

			base.OnLoad(e);
			// The proxy must exist before StartDspMonitor, whose task calls it at once.
			InitXmlRpc();

            var item = _trayMenu.MenuItems.Cast<MenuItem>().FirstOrDefault(x => x.Text == "Monitor DSP");

            if (item != null && item.Checked)
            {
                Debugger.Log(0, "info", "Monitoring the DSP...\n");
                StartDspMonitor();
            }
		}

		#endregion

		#region Tray Icon Menu Event Handlers

		private void OnMonitorDspCommand(object sender, EventArgs e)
		{
			try
			{
				// The sender is the checkable menu item, and its check mark is the monitoring
				// state; it is flipped here and saved as a DWORD of 1 or 0, which the constructor
				// reads back.
				var item = (MenuItem)sender;
				
				if (item.Checked) {
					Debugger.Log(0, "info", "Stopping DSP monitoring.\n");

					item.Checked = false;
					StopDspMonitor();
                }
                else
                {
					Debugger.Log(0, "info", "Monitoring the DSP...\n");

					item.Checked = true;
					StartDspMonitor();
				}
				
				// Remember the option for our next startup.
				Registry.SetValue(configKey, enableMonitoringValueName, item.Checked, RegistryValueKind.DWord);
			}
			catch (Exception ex)
			{
				Debugger.Log(0, "exception", string.Format("{0}\n", ex.Message));
			}
		}

		private void StartDspMonitor()
		{
			try
			{
				// Each start uses a new source, and StopDspMonitor cancels whichever source this
				// field holds last.
				_tokenSource = new CancellationTokenSource();
				// Progress captures the UI thread's context here, so OnProgressChanged runs on the
				// UI thread where the tray icon lives.
				var task = MonitorDspAsync(_tokenSource.Token, new Progress<NotificationState>(OnProgressChanged));
				// The continuation runs whether the task faults, is canceled or completes.
				task.ContinueWith(OnWorkComplete);
			}
			catch (Exception e)
			{
				ShowMessage("Failed to create monitor thread", e.Message);
			}
		}

		private void StopDspMonitor()
		{
			try
			{
				_tokenSource.Cancel();
			}
			catch (Exception e)
			{
				ShowMessage("Failed to stop monitor thread", e.Message);
			}
		}

		/// <summary>
		/// Polls the daemon every 30 s on a pool thread and returns how many polls failed.
		/// </summary>
		private Task<int> MonitorDspAsync(CancellationToken token, IProgress<NotificationState> progress)
		{
			return Task<int>.Factory.StartNew(() => {
				int failures = 0;

				// Loop until the thread is canceled.
				while (!token.IsCancellationRequested) {
					// This throws only if cancel lands between the loop test and here, which ends
					// the task as Canceled because the same token was given to StartNew.
					token.ThrowIfCancellationRequested();

					try
					{
						// GetVersion serves only as a liveness check, and its result is ignored.
						_proxy.GetVersion();
                        progress.Report(new NotificationState(null, null, false));
					}
					catch (Exception e)
					{
						++failures;
						progress.Report(new NotificationState("Failed to communicate with DSP", e.Message, true));
						System.Diagnostics.Trace.WriteLine(e.Message);
					}

					// Waiting on the token's handle instead of sleeping lets a cancel end the wait
					// at once. The loop then exits normally, so a stop during the wait yields a
					// completed task with the failure count, not a canceled one.
					token.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)); 
				}

				return failures;
			}, token);
		}

		private void OnWorkComplete(Task<int> task)
		{
			if (task.IsFaulted)
			{
				// The lambda's exception arrives wrapped in an AggregateException, and its first
				// inner exception holds the message.
				var message = task.Exception.InnerException.Message;
                OnProgressChanged(new NotificationState("Monitor task failed", message, true));
			}
			else if (task.IsCanceled)
			{
				// A canceled task has no Result, so no count is written.
				System.Diagnostics.Trace.WriteLine("Monitor task canceled.");
			}
			else if (task.IsCompleted) 
			{
				System.Diagnostics.Trace.WriteLine(string.Format("Monitor task completed. {0} failures seen.", task.Result));
			}
		}

		private void OnProgressChanged(NotificationState ns) 
		{
            var icon = _trayIcon.Icon;

            if (ns.failure)
            {
                // A new Icon is created on every report, once per 30 s poll; the one it replaces
                // is disposed below.
                _trayIcon.Icon = new Icon(Resources.nomask_red, 40, 40);
            }
            else
            {
                _trayIcon.Icon = new Icon(Resources.nomask_green, 40, 40);
            }
            icon.Dispose();

            // Successful polls carry no caption, so they only recolor the icon; a null message
            // becomes an empty balloon text.
            if (!string.IsNullOrEmpty(ns.caption))
            {
                if (!string.IsNullOrEmpty(ns.message))
                {
                    ShowMessage(ns.caption, ns.message);
                }
                else
                {
                    ShowMessage(ns.caption, "");
                }
            }
		}
		
		private void OnResetDspCommand(object sender, EventArgs e)
		{
			try
			{
				Debugger.Log(0, "info", "Sending a reboot command to the DSP...\n");
				// Asks the daemon to run the reboot program; a failure shows a balloon rather than
				// a dialog.
				_proxy.StartExecutable("/sbin/reboot", 0);
			}
			catch (Exception x)
			{
				Debugger.Log(0, "exception", string.Format("{0}\n", x.Message));
				ShowMessage("Failed to communicate with DSP", x.Message);
			}
		}

		private void OnAboutCommand(object sender, EventArgs e)
		{
			var form = new AboutBox();

			form.ShowDialog();
			form.Dispose();
		}

		private void OnExit(object sender, EventArgs e)
		{
			Application.Exit();
		}
		#endregion

		#region Form Cleanup & Teardown

		protected override void Dispose(bool isDisposing)
		{
			// Disposing the icon removes it from the tray when the application exits.
			if (isDisposing)
				this._trayIcon.Dispose();

			base.Dispose(isDisposing);
		}

		#endregion

		// Initializes form's components.
		private void InitializeComponent()
		{
			this.SuspendLayout();

			this.ClientSize = new System.Drawing.Size(284, 77);

			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DspMonitor";

			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
		}
		
		public void ShowMessage(string caption, string msg)
		{
			this._trayIcon.BalloonTipTitle = caption;
			this._trayIcon.BalloonTipText = msg;
			// The timeout is in milliseconds, so this is 45 s.
			this._trayIcon.ShowBalloonTip(45000);
		}
		
		private void InitXmlRpc()
		{
			try
			{
				// The registry value represents TORBENIA config but all we care about are these keys.
				var server = (string)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config\", "Server", "");
				// A missing key gives null, taken as port 0; a port stored as a string is converted.
				var port = Convert.ToInt32(Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config\", "ControlPort", 0));
				
				// Route XML-RPC communications to the DSP for subsequent calls.
				_proxy = XmlRpcProxyGen.Create<ITorbeniaDaemon>();
				_proxy.Url = string.Format("http://{0}:{1}", server, port);
			}
			catch (XmlRpcFaultException x)
			{
				// Only XML-RPC faults are rewrapped here; other exceptions pass up unchanged to
				// OnLoad.
				throw new Exception(x.FaultString);
			}
		}

		// This bit of magic allows us to receive notifications sent by external applications.
		protected override void WndProc(ref Message m)
		{
			// Makes the same reboot call as the menu command, reached here by a broadcast from a
			// second launch.
			if (m.Msg == rebootMessageID)
			{
				try 
				{
					Debugger.Log(0, "info", "Sending a reboot command to the DSP...\n");
					_proxy.StartExecutable("/sbin/reboot", 0);
				}
				catch (Exception x)
				{
					Debugger.Log(0, "exception", string.Format("{0}\n", x.Message));
                    ShowMessage("Failed to communicate with DSP", x.Message);
                }
			}
            else if (m.Msg == processWatchMessageID)
            {
                // WParam carries the process ID, and zero means stop watching.
                var procId = (int)m.WParam;

                if (procId != 0)
                {
                    Debugger.Log(0, "info", string.Format("Received request to monitor process ID {0}...\n", procId));
                    if (watchedProcess != null)
                    {
                        // The new request replaces the watch of the previous process.
                        watchedProcess.Exited -= WatchedProcess_HasExited;
                        watchedProcess.Dispose();
                    }
                    watchedProcess = Process.GetProcessById(procId);
                    // Exited is raised only while EnableRaisingEvents is true.
                    watchedProcess.EnableRaisingEvents = true;
                    watchedProcess.Exited += WatchedProcess_HasExited;
                }
                else if (watchedProcess != null)
                {
                    Debugger.Log(0, "info", string.Format("Stopping monitor of process ID {0}...\n", watchedProcess.Id));
                    // The Process object stays in the field and only the handler is removed, so
                    // that process's exit no longer reboots the DSP.
                    watchedProcess.Exited -= WatchedProcess_HasExited;
                }
            }

			// Every message, handled above or not, still goes on to the base form.
			base.WndProc(ref m);
		}

        private void WatchedProcess_HasExited(object sender, EventArgs e)
        {
            // With no SynchronizingObject set, Exited is raised off the UI thread.
            var process = (Process)sender;

            Debugger.Log(0, "info", string.Format("Process ID {0} has exited!\n", process.Id));

            try
            {
                Debugger.Log(0, "info", "Sending a reboot command to the DSP...\n");
                _proxy.StartExecutable("/sbin/reboot", 0);
            }
            catch (Exception x)
            {
                Debugger.Log(0, "exception", string.Format("{0}\n", x.Message));
                ShowMessage("Failed to communicate with DSP", x.Message);
            }
        }
    }
}
