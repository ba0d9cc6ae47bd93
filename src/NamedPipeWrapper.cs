using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace CcWanPipesClientLib
{
    /// <summary>
    /// The server end of one local named pipe. Each message is UTF-8 text ended by one zero byte.
    /// </summary>
    public class NamedPipeWrapper
    {
        /// <summary>
        /// Win32 pipe open modes, as seen from this (the server's) end.
        /// </summary>
        public enum PIPE_ACCESS_MODE : uint
        {
            PIPE_ACCESS_INBOUND  = 1,
            PIPE_ACCESS_OUTBOUND = 2
        }

        private NamedPipeServerStream m_pipe;

        /// <summary>
        /// Creates the pipe at once; name may carry StringConstants.PIPE_PREFIX, which .NET adds
        /// by itself.
        /// </summary>
        public NamedPipeWrapper(string name, uint mode)
        {
            if (name.StartsWith(StringConstants.PIPE_PREFIX, StringComparison.Ordinal))
            {
                name = name.Substring(StringConstants.PIPE_PREFIX.Length);
            }

            var direction = mode == (uint)PIPE_ACCESS_MODE.PIPE_ACCESS_INBOUND ? PipeDirection.In
                                                                                : PipeDirection.Out;
            m_pipe = new NamedPipeServerStream(name, direction);
        }

        public bool IsConnected
        {
            get
            {
                return m_pipe.IsConnected;
            }
        }

        /// <summary>
        /// Waits for the client unless it is connected already.
        /// </summary>
        public bool Connect()
        {
            if (!m_pipe.IsConnected)
            {
                m_pipe.WaitForConnection();
            }
            return m_pipe.IsConnected;
        }

        public void Write(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);

            m_pipe.Write(bytes, 0, bytes.Length);
            m_pipe.WriteByte(0);
            m_pipe.Flush();
        }

        /// <summary>
        /// Returns the text up to the next zero byte, or what came before the end of the stream.
        /// </summary>
        public string Read()
        {
            var bytes = new MemoryStream();
            int b;

            while ((b = m_pipe.ReadByte()) > 0)
            {
                bytes.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public bool Disconnect()
        {
            try
            {
                m_pipe.Disconnect();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
