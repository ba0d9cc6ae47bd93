using System;
using System.Security;
using System.Text;

namespace CcWanPipesClientLib
{
    /// <summary>
    /// Writes an XML-RPC methodCall from a method name and its parameters, in order.
    /// </summary>
    public class XmlSerializer
    {
        public string GetRequestString(string methodName, object[] mparams)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\"?><methodCall><methodName>");

            xml.Append(SecurityElement.Escape(methodName)).Append("</methodName><params>");
            foreach (object param in mparams)
            {
                xml.Append("<param>");
                AppendValue(xml, param);
                xml.Append("</param>");
            }
            return xml.Append("</params></methodCall>").ToString();
        }

        /// <summary>
        /// int as i4, bool as boolean 1 or 0, string escaped, an Array as an array of values.
        /// </summary>
        private void AppendValue(StringBuilder xml, object value)
        {
            xml.Append("<value>");
            if (value is int)
            {
                xml.Append("<i4>").Append((int)value).Append("</i4>");
            }
            else if (value is bool)
            {
                xml.Append("<boolean>").Append((bool)value ? "1" : "0").Append("</boolean>");
            }
            else if (value is Array)
            {
                xml.Append("<array><data>");
                foreach (object item in (Array)value)
                {
                    AppendValue(xml, item);
                }
                xml.Append("</data></array>");
            }
            else
            {
                xml.Append("<string>").Append(SecurityElement.Escape((string)value)).Append("</string>");
            }
            xml.Append("</value>");
        }
    }
}
