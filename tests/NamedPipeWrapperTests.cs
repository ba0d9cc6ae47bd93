/*
 * Checks that the wrapper, as an inbound pipe server, returns each null-terminated UTF-8 string
 * from a single client write as its own read, and an empty string once the client has closed.
 */
using System;
using System.IO.Pipes;
using System.Text;
using CcWanPipesClientLib;
using Xunit;

namespace CcWanPipesClientLib.Tests
{
    public class NamedPipeWrapperTests
    {
        [Fact]
        public void MessagesWrittenBackToBackAreReadAsTwo()
        {
            // A new GUID gives every run its own pipe name. The client uses the bare name and the
            // server uses it with the prefix.
            string name = Guid.NewGuid().ToString();
            var server = new NamedPipeWrapper(StringConstants.PIPE_PREFIX + name,
                                              (uint)NamedPipeWrapper.PIPE_ACCESS_MODE.PIPE_ACCESS_INBOUND);

            using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
            {
                client.Connect(10000);
                Assert.True(server.Connect());

                // Both strings go out in one write, so only the null terminators can split them.
                // The ü makes the second string multi-byte in UTF-8.
                byte[] bytes = Encoding.UTF8.GetBytes("first\0zweite ü\0");
                client.Write(bytes, 0, bytes.Length);
                client.Flush();

                Assert.Equal("first", server.Read());
                Assert.Equal("zweite ü", server.Read());
            }

            // The client stream has been disposed by this point, so this read finds the pipe
            // closed and yields an empty string.
            Assert.Equal(string.Empty, server.Read());
            Assert.True(server.Disconnect());
        }
    }
}
