using System;
using Nwc.XmlRpc;
using Microsoft.Win32;

namespace rebootdsp {
    class Program {
        public static void WriteEntry(string msg, LogLevel level) {
            Console.WriteLine("{0}: {1}", level, msg);
        }
        static void Main(string[] args) {
            // Read the registry
            string KeySpec = @"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config\\";
            // Registry.GetValue returns the default only when the value is missing; if the key
            // itself is absent it returns null, which this cast turns into a null server name.
            string serverName = (string)Registry.GetValue(KeySpec, "Server", "");
            // A missing key gives null, taken as port 0; a port stored as a string is converted.
            int controlPort = Convert.ToInt32(Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\EltaZa\FSGLIB\Config\", "ControlPort", 0));

            // Instantiate our logging delegate
            Logger.Delegate = WriteEntry;
            XmlRpcRequest request;
            string reboot = "/sbin/reboot";
            int timeout = 0;
            request = new XmlRpcRequest();
            // The remote method receives the executable path followed by an integer argument.
            request.MethodName = "startExecutable";
            request.Params.Clear();
            request.Params.Add(reboot);
            request.Params.Add(0);
            request.Send(string.Format("http://{0}:{1}", serverName, controlPort), timeout);
        }
    }
}
