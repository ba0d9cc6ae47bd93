using System;
using System.Linq;
using CcWanPipesClientLib;

namespace CcWanPipesClientExample
{
    /// <summary>
    /// Prints each error that the library reports.
    /// </summary>
    public class ConsoleErrorHandler : IPipesErrorHandler
    {
        public void HandleError(string errorMsg)
        {
            Console.WriteLine("error: " + errorMsg);
        }
    }

    /// <summary>
    /// Checks out the files given on the command line, shows their item info, checks them in and
    /// shuts the explorer down. Usage: example [--task-provider DIR] FILE...
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            bool useTaskProvider = args.Length > 1 && args[0] == "--task-provider";
            string taskProviderPath = useTaskProvider ? args[1] : null;
            string[] paths = args.Skip(useTaskProvider ? 2 : 0).ToArray();

            var client = new CcWanPipesClient(new ConsoleErrorHandler(), ref useTaskProvider, taskProviderPath, false);
            client.RequestEvent += (sender, e) => Console.WriteLine(e.ProgressMessage);

            bool[] checkedOut = client.Checkout(0, paths, true);
            if (checkedOut == null)
            {
                return;   // the explorer did not start or has gone; the handler said why
            }
            for (int i = 0; i < paths.Length; i++)
            {
                CopyAreaItemInfo info = client.GetItemInfo(0, paths[i], true);
                Console.WriteLine("{0}: {1} (file {2}, view {3}, relative path {4}, checked out {5}, hijacked {6})",
                    paths[i], checkedOut[i], info.isFile, info.viewTag, info.relativePname, info.isCheckedOut, info.isHijacked);
            }

            client.Checkin(0, paths, true);
            client.ShutDownServer(0);
        }
    }
}
