/*
 * Turns the explorer's reply text into .NET values. ExtractXmlResponse cuts the methodResponse
 * document out of any text around it, and GetResponse parses that document and returns either the
 * single param's value or, through faultResponse, a fault's struct. GetValue maps each XML-RPC
 * value by its first child element: i4 and int become int, boolean becomes bool, struct becomes a
 * Hashtable, and array goes through GetArray. Any other value, and a value with no child element,
 * becomes its text.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace CcWanPipesClientLib
{
    /// <summary>
    /// Reads the XML-RPC methodResponse that the explorer writes back.
    /// </summary>
    public class XmlDeserializer
    {
        private const string RESPONSE_END = "</methodResponse>";

        /// <summary>
        /// Returns the methodResponse document held in text, or null when it holds none.
        /// </summary>
        public string ExtractXmlResponse(string text)
        {
            // An XML declaration is preferred as the start so that it stays in the result; only
            // without one is the root tag searched for. For example,
            // "noise<methodResponse>…</methodResponse>tail" starts at index 5 and gives back
            // everything up to the end tag, with "tail" dropped.
            int start = text.IndexOf("<?xml", StringComparison.Ordinal);
            if (start < 0)
            {
                start = text.IndexOf("<methodResponse", StringComparison.Ordinal);
            }
            // The end tag is searched for only from start, so an end tag earlier in the text is
            // ignored. A start of -1 turns into an end of -1, and so into null.
            int end = start < 0 ? -1 : text.IndexOf(RESPONSE_END, start, StringComparison.Ordinal);
            if (end < 0)
            {
                return null;
            }
            // Adding RESPONSE_END.Length keeps the closing tag, so the result is a complete
            // document that LoadXml can parse.
            return text.Substring(start, end + RESPONSE_END.Length - start);
        }

        /// <summary>
        /// Returns the single param's value; for a fault, sets faultResponse to the fault's struct
        /// and returns null. Text that is no methodResponse throws.
        /// </summary>
        public object GetResponse(string response, out Hashtable faultResponse)
        {
            var document = new XmlDocument();
            document.LoadXml(response);

            faultResponse = null;
            XmlElement root = document.DocumentElement;
            if (root.Name != "methodResponse")
            {
                throw new XmlException("Not a methodResponse: " + root.Name);
            }

            // A fault is checked for before params; in that case faultResponse is the only result
            // and the return value is null.
            XmlNode fault = root.SelectSingleNode("fault/value");
            if (fault != null)
            {
                faultResponse = (Hashtable)GetValue(fault);
                return null;
            }
            return GetValue(root.SelectSingleNode("params/param/value"));
        }

        private object GetValue(XmlNode value)
        {
            // The first child element names the type. A value with no child element, which XML-RPC
            // reads as a string, returns its text.
            XmlElement typed = value.SelectSingleNode("*") as XmlElement;
            if (typed == null)
            {
                return value.InnerText;
            }

            switch (typed.Name)
            {
                case "i4":
                case "int":
                    return int.Parse(typed.InnerText, CultureInfo.InvariantCulture);
                case "boolean":
                    // Only "1", after trimming, is true, so "true" or "0" both give false.
                    return typed.InnerText.Trim() == "1";
                case "struct":
                    var members = new Hashtable();
                    foreach (XmlNode member in typed.SelectNodes("member"))
                    {
                        // If two members have the same name, the later one replaces the earlier.
                        members[member.SelectSingleNode("name").InnerText] = GetValue(member.SelectSingleNode("value"));
                    }
                    return members;
                case "array":
                    return GetArray(typed.SelectNodes("data/value"));
                default:
                    return typed.InnerText;
            }
        }

        /// <summary>
        /// bool[] when the values are booleans, else string[]; an empty array is string[].
        /// </summary>
        private Array GetArray(XmlNodeList values)
        {
            // Only the first value decides the element type, so the rest are expected to be
            // booleans too.
            if (values.Count > 0 && values[0].SelectSingleNode("boolean") != null)
            {
                var flags = new bool[values.Count];
                for (int i = 0; i < values.Count; i++)
                {
                    flags[i] = (bool)GetValue(values[i]);
                }
                return flags;
            }

            var texts = new string[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                // Values that are not booleans become strings; for example, an i4 of 7 becomes
                // "7".
                texts[i] = Convert.ToString(GetValue(values[i]), CultureInfo.InvariantCulture);
            }
            return texts;
        }
    }
}
