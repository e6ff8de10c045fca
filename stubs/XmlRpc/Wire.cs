// Stand-in for outside XML-RPC client code that no package serves here: the encoding shared by the
// Nwc.XmlRpc and CookComputing.XmlRpc parts of this library, written from their callers.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using CookComputing.XmlRpc;

namespace XmlRpc
{
    /// <summary>
    /// Sends one XML-RPC methodCall over HTTP and decodes its methodResponse.
    /// </summary>
    static class Wire
    {
        /// <summary>
        /// Waits at most timeout ms for the answer (0: no limit). A fault answer throws
        /// XmlRpcFaultException, a failed connection WebException.
        /// </summary>
        public static object Call(string url, string method, IEnumerable<object> args, int timeout)
        {
            var call = new XElement("methodCall", new XElement("methodName", method),
                new XElement("params", args.Select(arg => new XElement("param", new XElement("value",
                    new XElement(arg is int ? "i4" : "string", arg))))));
            var request = WebRequest.CreateHttp(url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = timeout > 0 ? timeout : System.Threading.Timeout.Infinite;
            using (var body = request.GetRequestStream())
            {
                call.Save(body);
            }
            XElement answer;
            using (var response = request.GetResponse())
            using (var body = response.GetResponseStream())
            {
                answer = XElement.Load(body);
            }
            var fault = answer.Element("fault");
            if (fault != null)
            {
                var members = (Dictionary<string, object>)Decode(fault.Element("value"));
                throw new XmlRpcFaultException((string)members["faultString"]);
            }
            return Decode(answer.Element("params").Element("param").Element("value"));
        }

        private static object Decode(XElement value)
        {
            var typed = value.Elements().FirstOrDefault();
            switch (typed == null ? "string" : typed.Name.LocalName)
            {
                case "i4":
                case "int":
                    return int.Parse(typed.Value);
                case "struct":
                    return typed.Elements("member").ToDictionary(member => member.Element("name").Value, member => Decode(member.Element("value")));
                default:
                    return value.Value;
            }
        }
    }
}
