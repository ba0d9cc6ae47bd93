/*
 * Fixes the exact XML-RPC text the serializer writes for a call, and how the deserializer turns
 * methodResponse text into typed values, a fault struct or an exception. The Response helper wraps
 * one value's inner XML in a full methodResponse envelope, so each test only supplies that inner
 * part. The request is compared as a whole string, so element order, escaping and the XML
 * declaration all count.
 */
using System;
using System.Collections;
using System.Xml;
using CcWanPipesClientLib;
using Xunit;

namespace CcWanPipesClientLib.Tests
{
    public class XmlRpcTests
    {
        [Fact]
        public void RequestWritesEachKindOfValueInOrder()
        {
            string request = new XmlSerializer().GetRequestString("RequestHandler.Move",
                new object[] { 7, new[] { "a<b", "c&d" }, true, false, "x" });

            // In argument order, 7 becomes i4 and the string array becomes an array of string
            // values with < and & escaped. true and false become boolean 1 and 0.
            Assert.Equal("<?xml version=\"1.0\"?><methodCall><methodName>RequestHandler.Move</methodName><params>"
                + "<param><value><i4>7</i4></value></param>"
                + "<param><value><array><data><value><string>a&lt;b</string></value><value><string>c&amp;d</string></value></data></array></value></param>"
                + "<param><value><boolean>1</boolean></value></param>"
                + "<param><value><boolean>0</boolean></value></param>"
                + "<param><value><string>x</string></value></param>"
                + "</params></methodCall>", request);
        }

        [Fact]
        public void ResponseValuesComeBackAsTheCallersCastThem()
        {
            var deserializer = new XmlDeserializer();
            Hashtable fault;

            // An array of booleans comes back as bool[], and fault stays null on a normal
            // response.
            var flags = (bool[])deserializer.GetResponse(Response("<array><data><value><boolean>1</boolean></value><value><boolean>0</boolean></value></data></array>"), out fault);
            Assert.Equal(new[] { true, false }, flags);
            Assert.Null(fault);

            // A value with no type element is read as a string, so bare view1 and tagged view2 end
            // up together in one string[].
            var texts = (string[])deserializer.GetResponse(Response("<array><data><value>view1</value><value><string>view2</string></value></data></array>"), out fault);
            Assert.Equal(new[] { "view1", "view2" }, texts);

            // An array with no values still casts to string[] and has no elements.
            Assert.Empty((string[])deserializer.GetResponse(Response("<array><data></data></array>"), out fault));

            // A struct becomes a Hashtable keyed by member name, holding the boolean, string and
            // int members as bool, string and int.
            var info = (Hashtable)deserializer.GetResponse(Response("<struct><member><name>isFile</name><value><boolean>1</boolean></value></member>"
                + "<member><name>viewTag</name><value><string>v</string></value></member><member><name>n</name><value><int>3</int></value></member></struct>"), out fault);
            Assert.Equal(true, info["isFile"]);
            Assert.Equal("v", info["viewTag"]);
            Assert.Equal(3, info["n"]);
        }

        [Fact]
        public void FaultSetsTheFaultStructAndReturnsNull()
        {
            Hashtable fault;
            // On a fault the return value is null and the fault struct comes out through the out
            // parameter, with faultCode as an int.
            object value = new XmlDeserializer().GetResponse("<?xml version=\"1.0\"?><methodResponse><fault><value><struct>"
                + "<member><name>faultCode</name><value><i4>4</i4></value></member>"
                + "<member><name>faultString</name><value><string>no path</string></value></member>"
                + "</struct></value></fault></methodResponse>", out fault);

            Assert.Null(value);
            Assert.Equal(4, fault["faultCode"]);
            Assert.Equal("no path", fault["faultString"]);
        }

        [Fact]
        public void TextThatIsNoResponseThrows()
        {
            Hashtable fault;
            var deserializer = new XmlDeserializer();

            // Empty text and a well-formed document whose root is not methodResponse both throw
            // XmlException instead of returning null.
            Assert.Throws<XmlException>(() => deserializer.GetResponse(string.Empty, out fault));
            Assert.Throws<XmlException>(() => deserializer.GetResponse("<methodCall/>", out fault));
        }

        [Fact]
        public void ExtractFindsTheResponseOrNull()
        {
            var deserializer = new XmlDeserializer();
            string response = Response("<boolean>1</boolean>");

            // The result starts at the XML declaration when there is one, or otherwise at
            // methodResponse. It ends at the closing tag, so the surrounding log text is dropped.
            // Text with no response, empty text included, gives null.
            Assert.Equal(response, deserializer.ExtractXmlResponse("log line\n" + response + "\n"));
            Assert.Equal("<methodResponse></methodResponse>", deserializer.ExtractXmlResponse("x<methodResponse></methodResponse>"));
            Assert.Null(deserializer.ExtractXmlResponse("log line"));
            Assert.Null(deserializer.ExtractXmlResponse(string.Empty));
        }

        private static string Response(string value)
        {
            return "<?xml version=\"1.0\"?><methodResponse><params><param><value>" + value + "</value></param></params></methodResponse>";
        }
    }
}
