// Stand-in for the Nwc.XmlRpc client classes, which no package serves: only what rebootdsp calls,
// written from its calls.
using System;
using System.Collections.Generic;
using XmlRpc;

namespace Nwc.XmlRpc
{
    public enum LogLevel
    {
        Information,
        Error
    }

    public static class Logger
    {
        /// <summary>
        /// Takes every message of the requests; null drops them.
        /// </summary>
        public static Action<string, LogLevel> Delegate;

        internal static void WriteEntry(string message, LogLevel level)
        {
            Delegate?.Invoke(message, level);
        }
    }

    public class XmlRpcRequest
    {
        public string MethodName;
        public List<object> Params = new List<object>();

        /// <summary>
        /// Sends the call to url, waiting at most timeout ms (0: no limit), and reports through
        /// Logger what came back, or the fault or failed connection at the error level.
        /// </summary>
        public void Send(string url, int timeout)
        {
            try
            {
                var answer = Wire.Call(url, MethodName, Params, timeout);
                Logger.WriteEntry(string.Format("{0} answered {1}", MethodName, answer), LogLevel.Information);
            }
            catch (Exception e)
            {
                Logger.WriteEntry(string.Format("{0} to {1} failed: {2}", MethodName, url, e.Message), LogLevel.Error);
            }
        }
    }
}
