// Stand-in for the explorer process that CcWanPipesClient starts (ctexplorer.exe, or eclipse.exe
// when copied into a task provider's folder). It is not the real program: it answers the library's
// XML-RPC requests from the file system and an in-memory record of checkouts, hijacks, views and
// activities.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace CtExplorerStandIn
{
    public class Program
    {
        public static int Main(string[] args)
        {
            string input = PipeName(args, "inputpipe=");
            string output = PipeName(args, "outputpipe=");
            if (input == null || output == null)
            {
                Console.WriteLine("Explorer stand-in: started without pipes, running on its own.");
                return 0;
            }

            using (var requests = new NamedPipeClientStream(".", input, PipeDirection.In))
            using (var responses = new NamedPipeClientStream(".", output, PipeDirection.Out))
            {
                requests.Connect(60000);
                responses.Connect(60000);

                var explorer = new Explorer();
                string request;
                while ((request = Read(requests)) != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(explorer.Answer(request) + "\0");
                    responses.Write(bytes, 0, bytes.Length);
                    responses.Flush();
                }
            }
            return 0;
        }

        /// <summary>
        /// The pipe's name is what follows "pipe" in the argument's value, with or without the
        /// backslashes of \\.\pipe\, which Mono's argument parsing drops.
        /// </summary>
        private static string PipeName(string[] args, string key)
        {
            string arg = args.FirstOrDefault(a => a.Contains(key));
            if (arg == null)
            {
                return null;
            }
            string value = arg.Substring(arg.IndexOf(key, StringComparison.Ordinal) + key.Length);
            return value.Substring(value.IndexOf("pipe", StringComparison.Ordinal) + 4).Trim('\\');
        }

        /// <summary>
        /// Reads one request, ended by a zero byte; null once the client has let the pipe go.
        /// </summary>
        private static string Read(Stream pipe)
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = pipe.ReadByte()) > 0)
            {
                bytes.WriteByte((byte)b);
            }
            return b < 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
