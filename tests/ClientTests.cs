using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CcWanPipesClientLib;
using CcWanPipesClientLib.Properties;
using Xunit;

namespace CcWanPipesClientLib.Tests
{
    /// <summary>
    /// Drives CcWanPipesClient against the explorer stand-in (stubs/ctexplorer), which the build
    /// puts in out/, the parent of the folder that holds the library.
    /// </summary>
    public class ClientTests : IPipesErrorHandler, IDisposable
    {
        private List<string> m_errors = new List<string>();
        private string m_dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private string m_file;

        public ClientTests()
        {
            Directory.CreateDirectory(m_dir);
            m_file = Path.Combine(m_dir, "a.txt");
            File.WriteAllText(m_file, "a");
        }

        void IPipesErrorHandler.HandleError(string errorMsg)
        {
            // Errors are kept in order, so tests can compare the exact sequence of messages.
            m_errors.Add(errorMsg);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        private CcWanPipesClient Start()
        {
            // The flag is passed by ref because the constructor may clear it; the task-provider
            // tests read it back afterwards.
            bool useTaskAssociation = false;
            return new CcWanPipesClient(this, ref useTaskAssociation, null, false);
        }

        private Process Explorer(CcWanPipesClient client)
        {
            // This lookup depends on the private field's name; if the field is renamed, GetField
            // returns null and these tests throw.
            return (Process)typeof(CcWanPipesClient).GetField("m_listenerProc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
        }

        [Fact]
        public void PathListRequestAnswersPerPath()
        {
            var client = Start();

            // There is one result per path, in order. A missing path gives false without reporting
            // an error.
            Assert.Equal(new[] { true, false }, client.Checkout(0, new[] { m_file, m_file + ".missing" }, true));
            Assert.Empty(m_errors);
        }

        [Fact]
        public void TaskProviderStartsItsEclipseOrFallsBack()
        {
            string eclipse = Path.Combine(m_dir, "eclipse.exe");
            bool useTaskAssociation = true;
            // m_dir has no eclipse.exe yet, so the constructor reports
            // ERR_TASK_PROVIDER_DOESNT_EXIST and clears the flag.
            new CcWanPipesClient(this, ref useTaskAssociation, m_dir, false);
            Assert.False(useTaskAssociation);
            Assert.Equal(new[] { Resources.ERR_TASK_PROVIDER_DOESNT_EXIST }, m_errors);

            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "ctexplorer.exe"), eclipse);
            useTaskAssociation = true;
            var client = new CcWanPipesClient(this, ref useTaskAssociation, m_dir, false);
            Assert.True(useTaskAssociation);
            Assert.Equal(new[] { true }, client.Checkout(0, new[] { m_file }, true));
            // The only error is still the one from the first attempt; the successful start adds
            // none.
            Assert.Single(m_errors);

            string ini = Path.Combine(Path.GetDirectoryName(typeof(CcWanPipesClient).Assembly.Location), "ccvsrtcintegration.ini");
            // With the ini file moved away, the constructor whose last argument is false clears
            // the flag. The final assertion shows that only this case adds ERR_CONFIG_FILE_FAULT,
            // while the start with true keeps the flag and reports nothing.
            File.Move(ini, ini + ".away");
            try
            {
                new CcWanPipesClient(this, ref useTaskAssociation, m_dir, false);
                Assert.False(useTaskAssociation);

                useTaskAssociation = true;
                client = new CcWanPipesClient(this, ref useTaskAssociation, m_dir, true);
                Assert.True(useTaskAssociation);
                Assert.Equal(new[] { true }, client.Checkout(0, new[] { m_file }, true));
            }
            finally
            {
                // The ini file is restored in finally, so later tests still find it even if an
                // assertion here fails.
                File.Move(ini + ".away", ini);
            }
            Assert.Equal(new[] { Resources.ERR_TASK_PROVIDER_DOESNT_EXIST, Resources.ERR_CONFIG_FILE_FAULT }, m_errors);
        }

        [Fact]
        public void ItemInfoFollowsCheckoutAndCheckin()
        {
            var client = Start();

            client.Checkout(0, new[] { m_file }, true);
            CopyAreaItemInfo info = client.GetItemInfo(0, m_file, true);
            Assert.True(info.isValid && info.isFile && info.isCheckedOut && info.isReserved);
            Assert.False(info.isHijacked);
            Assert.Equal(Path.GetFileName(m_dir), info.viewTag);
            Assert.Equal("a.txt", info.relativePname);

            client.Checkin(0, new[] { m_file }, true);
            Assert.False(client.GetItemInfo(0, m_file, true).isCheckedOut);
        }

        [Fact]
        public void ViewInfoNamesTheView()
        {
            var client = Start();

            WanViewInfo info = client.GetViewInfo(0, m_file);
            Assert.True(info.bInView);
            Assert.False(info.bUcmView);
            Assert.Equal(Path.GetFileName(m_dir), info.viewTag);
            // The view root of a file is its folder, m_dir.
            Assert.Equal(m_dir, info.viewRoot);

            Hashtable web = client.GetWebViewInfo(0, m_dir);
            Assert.Equal(m_dir, web["viewRoot"]);
        }

        [Fact]
        public void ActivitiesAreSetListedAndBrowsed()
        {
            var client = Start();
            string id, headline;
            Array ids, headlines;

            // No activity has been set for this root yet, so browsing finds nothing.
            Assert.False(client.BrowseStreamActivities(0, m_dir, out id, out headline));
            client.SetCurrentActivity(0, m_dir, "activity:first@/pvob", true);
            client.SetCurrentActivity(0, m_dir, "activity:second@/pvob", true);
            // Setting "first" again makes it current once more but does not list it twice, which
            // is why two ids are counted below.
            client.SetCurrentActivity(0, m_dir, "activity:first@/pvob", true);

            Assert.True(client.GetCurrentActivity(0, m_file, out id, out headline));
            Assert.Equal("activity:first@/pvob", id);
            Assert.Equal("first", headline);
            Assert.Equal("activity:first@/pvob", client.GetViewInfo(0, m_file).activitySelector);

            Assert.True(client.GetStreamActivities(0, m_dir, out ids, out headlines));
            Assert.Equal(2, ids.Length);
            // The order of the ids is not asserted, so the headline is looked up by the id's
            // index. "activity:second@/pvob" loses everything up to ':' and from '@' on, which
            // leaves "second".
            Assert.Equal("second", headlines.GetValue(Array.IndexOf(ids, "activity:second@/pvob")));

            // Browsing gives the activity added last, "second". The following check expects a
            // successful browse to leave that activity current.
            Assert.True(client.BrowseStreamActivities(0, m_dir, out id, out headline));
            Assert.Equal("activity:second@/pvob", id);
            // m_dir is used instead of m_file on purpose: a folder is its own view root, so it
            // resolves to the same root as a.txt.
            client.GetCurrentActivity(0, m_dir, out id, out headline);
            Assert.Equal("second", headline);
        }

        [Fact]
        public void SearchReturnsTheFilesItsFlagsAskFor()
        {
            var client = Start();
            string hijacked = Path.Combine(m_dir, "b.txt");
            string below = Path.Combine(m_dir, "sub", "c.txt");
            File.WriteAllText(hijacked, "b");
            Directory.CreateDirectory(Path.GetDirectoryName(below));
            File.WriteAllText(below, "c");
            // a.txt is checked out, b.txt is hijacked and sub/c.txt is neither. In the searches
            // below, the hijacked search finds b.txt, the checked-out search finds a.txt, and a
            // view-private search finds only c.txt, and only when it descends into sub, which is
            // why the last search is empty.
            client.Checkout(0, new[] { m_file }, true);
            client.Hijack(0, new[] { hijacked });

            Assert.Equal(new[] { hijacked }, client.Search(0, m_dir, false, true, false, false, false));
            Assert.Equal(new[] { m_file }, client.Search(0, m_dir, false, false, true, true, false));
            Assert.Equal(new[] { below }, client.Search(0, m_dir, true, false, false, true, false));
            Assert.Empty(client.Search(0, m_dir, true, false, false, false, false));
        }

        [Fact]
        public void CreatedViewsAreListed()
        {
            var client = Start();

            Assert.Empty(client.GetLocalViews(0));
            Assert.Equal(new[] { "view1" }, client.CreateView(0));
            Assert.Equal(new[] { "view2" }, client.JoinProject(0));
            Assert.Equal(new[] { "view1", "view2" }, client.GetLocalViews(0));
        }

        [Fact]
        public void BooleanRequestTellsWhetherItsPathExists()
        {
            var client = Start();

            Assert.True(client.Rename(0, m_file, "b.txt"));
            Assert.False(client.History(0, m_file + ".missing"));
            Assert.True(client.ShowUserPreferences(0));
        }

        [Fact]
        public void EventsCarryCaptionProgressAndResponse()
        {
            var client = Start();
            var requests = new List<PipesRequestEventArgs>();
            var responses = new List<string>();
            client.RequestEvent += (sender, e) => requests.Add(e);
            client.ResponseEvent += (sender, e) => responses.Add(e.ResponseString);

            client.Checkout(0, new[] { m_file }, true);
            client.GetItemInfo(0, m_file, false);

            // The first event comes from Checkout and the second from GetItemInfo, whose
            // showProgress argument is false.
            Assert.Equal(string.Format(Resources.IDS_STATUS_MSG, "Checkout"), requests[0].ProgressMessage);
            Assert.Contains("<methodName>RequestHandler.Checkout</methodName>", requests[0].RequestString);
            Assert.True(requests[0].ShowProgress);
            Assert.False(requests[1].ShowProgress);
            Assert.Contains("<boolean>1</boolean>", responses[0]);
            Assert.Contains("<name>isCheckedOut</name>", responses[1]);
        }

        [Fact]
        public void FaultGoesToTheHandlerAndLeavesDefaults()
        {
            var client = Start();

            CopyAreaItemInfo info = client.GetItemInfo(0, string.Empty, false);

            Assert.False(info.isValid);
            Assert.Null(info.viewTag);
            Assert.Equal(new[] { string.Format(Resources.ERR_FAULT, "GetItemInfo", "GetItemInfo was given an empty path") }, m_errors);
            // A fault does not stop the client; the next request still succeeds.
            Assert.Equal(new[] { true }, client.Checkout(0, new[] { m_file }, true));
        }

        [Fact]
        public void FailedStartIsReportedAndRefusesRequests()
        {
            // A text file named eclipse.exe cannot be started, so the start fails.
            File.WriteAllText(Path.Combine(m_dir, "eclipse.exe"), "no program");
            bool useTaskAssociation = true;
            var client = new CcWanPipesClient(this, ref useTaskAssociation, m_dir, false);

            Assert.Null(client.Checkout(0, new[] { m_file }, true));
            Assert.False(client.ShutDownServer(0));
            client.ViewExplorer();

            // There are two errors in total over the constructor and the three calls that follow.
            Assert.Equal(2, m_errors.Count);
            // The first format argument is replaced by a marker character and the text is split
            // there. This way only the message's fixed text before and after that argument is
            // compared, not the varying part.
            string[] around = string.Format(Resources.ERR_CCRC_START, "\u0001", m_dir + "\\eclipse.exe").Split('\u0001');
            Assert.All(m_errors, error => Assert.True(error.StartsWith(around[0]) && error.EndsWith(around[1]), error));
        }

        [Fact]
        public void ExplorerClosedWhileIdleIsReported()
        {
            var client = Start();
            client.Checkout(0, new[] { m_file }, true);
            // The explorer is killed between requests, not during one.
            Explorer(client).Kill();
            Explorer(client).WaitForExit();

            Assert.Null(client.Checkout(0, new[] { m_file }, true));
            Assert.Null(client.GetLocalViews(0));
            // Both requests fail, yet only one ERR_CCRC_TERMINATED is reported.
            Assert.Equal(new[] { Resources.ERR_CCRC_TERMINATED }, m_errors);

            // An explorer that quits before it opens the pipes ends the pending request.
            string eclipse = Path.Combine(m_dir, "eclipse.exe");
            // This shell script exits after one second without opening the pipes; chmod makes it
            // runnable, so this part needs a Unix-like host.
            File.WriteAllText(eclipse, "#!/bin/sh\nsleep 1\n");
            Process.Start("chmod", "+x " + eclipse).WaitForExit();
            bool useTaskAssociation = true;
            client = new CcWanPipesClient(this, ref useTaskAssociation, m_dir, false);
            bool[] result = { };
            // The request runs on its own thread so that a hang shows up as a failed Join rather
            // than a blocked test. result starts as a non-null empty array, so Assert.Null proves
            // the request actually assigned it.
            var request = new System.Threading.Thread(() => result = client.Checkout(0, new[] { m_file }, true));
            request.Start();
            Assert.True(request.Join(20000));
            Assert.Null(result);
            Assert.Equal(new[] { Resources.ERR_CCRC_TERMINATED, Resources.ERR_CCRC_TERMINATED }, m_errors);
        }

        [Fact]
        public void ShutDownEndsTheExplorer()
        {
            var client = Start();
            client.Checkout(0, new[] { m_file }, true);

            Assert.True(client.ShutDownServer(0));
            // WaitForExit returns true only if the process ends within ten seconds.
            Assert.True(Explorer(client).WaitForExit(10000));
        }

        [Fact]
        public void ViewExplorerStartsASeparateInstance()
        {
            var client = Start();

            client.ViewExplorer();

            Assert.Empty(m_errors);
            // After ViewExplorer the listener process is still running.
            Assert.False(Explorer(client).HasExited);
        }
    }
}
