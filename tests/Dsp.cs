using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// The stand-in DSP of stubs/dsp on a free loopback port, with the calls it printed.
    /// </summary>
    class Dsp : IDisposable
    {
        readonly Process process;
        readonly List<string> calls = new List<string>();
        public readonly int Port = FreePort();

        public Dsp()
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/dsp/dsp.py");
            process = Process.Start(new ProcessStartInfo("python3", script + " " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, e) => { lock (calls) calls.Add(e.Data); };
            process.BeginOutputReadLine();
            Got("listening on port " + Port);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Sets the registry values that the programs take the DSP's address from.
        /// </summary>
        public static void PointAt(int port)
        {
            const string config = @"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config";
            Registry.SetValue(config, "Server", "127.0.0.1");
            Registry.SetValue(config, "ControlPort", port, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Waits up to five seconds for the call, or only checks at once that it has not come.
        /// </summary>
        public bool Got(string call, bool wait = true)
        {
            Func<bool> got = () => { lock (calls) return calls.Contains(call); };
            return wait ? Tray.Until(got) : got();
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
