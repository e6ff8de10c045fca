using CookComputing.XmlRpc;

namespace DspMonitor.Common
{
    /// <summary>
    /// The DSP's XML-RPC daemon.
    /// </summary>
    public interface ITorbeniaDaemon : IXmlRpcProxy
    {
        [XmlRpcMethod("getVersion")]
        string GetVersion();

        /// <summary>
        /// Runs the executable at path on the DSP with one integer argument.
        /// </summary>
        [XmlRpcMethod("startExecutable")]
        int StartExecutable(string path, int argument);
    }
}
