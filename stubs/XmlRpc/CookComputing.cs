// Stand-in for the CookComputing.XmlRpc client (XML-RPC.NET), which no package serves here: only
// what DspMonitor calls, written from its calls.
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using XmlRpc;

namespace CookComputing.XmlRpc
{
    public interface IXmlRpcProxy
    {
        string Url { get; set; }
    }

    /// <summary>
    /// Names the remote method that an interface method is sent as.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }

    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(string faultString) : base(faultString)
        {
            FaultString = faultString;
        }

        public string FaultString { get; }
    }

    public static class XmlRpcProxyGen
    {
        public static T Create<T>()
        {
            return (T)new Proxy(typeof(T)).GetTransparentProxy();
        }

        /// <summary>
        /// Sends each call of the interface's methods to Url and decodes the answer to the method's
        /// return type.
        /// </summary>
        private class Proxy : RealProxy
        {
            private string url;

            public Proxy(Type type) : base(type)
            {
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                var method = (MethodInfo)call.MethodBase;
                try
                {
                    object result = null;
                    if (method.Name == "set_Url")
                    {
                        url = (string)call.Args[0];
                    }
                    else if (method.Name == "get_Url")
                    {
                        result = url;
                    }
                    else
                    {
                        // 100 s, the default wait of HttpWebRequest.
                        var answer = Wire.Call(url, method.GetCustomAttribute<XmlRpcMethodAttribute>().Method, call.Args, 100000);
                        result = Convert.ChangeType(answer, method.ReturnType);
                    }
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }
    }
}
