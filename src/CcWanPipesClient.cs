/*
 * Drives an external explorer process (ctexplorer.exe, or eclipse.exe when tied to a task
 * provider) over two named pipes. The constructor picks the executable, builds its command line
 * with fresh pipe names, starts it and creates the outbound request pipe and the inbound response
 * pipe. Each public operation packs its arguments into an object array and calls SendRequest,
 * which takes the remote method name from the calling method's own name. SendRequest runs the pipe
 * exchange on a pool thread and blocks until that finishes or the process exits; Hashtable replies
 * may then be copied onto CopyAreaItemInfo or WanViewInfo by PopulateFields. A single m_isWaiting
 * flag allows one request at a time, and once a failed start or an unreadable response sets it, it
 * refuses all later requests.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Globalization;
using CcWanPipesClientLib.Properties;

namespace CcWanPipesClientLib
{
    public class CcWanPipesClient
    {
        /// <summary>
        /// Receives every error message through HandleError; it may be null, in which case errors
        /// are dropped.
        /// </summary>
        private IPipesErrorHandler m_errorHandler;

        /// <summary>
        /// Created only after a successful start, and left null after a failed one. The request
        /// pipe carries serialized calls to the explorer; the response pipe brings its replies
        /// back.
        /// </summary>
        private NamedPipeWrapper m_requestPipe;
        private NamedPipeWrapper m_responsePipe;

        /// <summary>
        /// Turns a method name and a positional argument array into a request string, so the order
        /// of each mparams array is part of the protocol.
        /// </summary>
        private XmlSerializer m_serializer = new XmlSerializer();
        private XmlDeserializer m_deserializer = new XmlDeserializer();

        /// <summary>
        /// The explorer started by the constructor. Its Exited event releases a blocked
        /// SendRequest, and HasExited decides whether a response is collected at all.
        /// </summary>
        private Process m_listenerProc;

        /// <summary>
        /// UI culture captured on the constructing thread and reapplied on the worker thread before
        /// the localized progress caption is built.
        /// </summary>
        private string m_uiCultureName;

        /// <summary>
        /// Path to ccvsrtcintegration.ini next to this assembly; it stays null for a 64-bit task
        /// provider, which gets no --launcher.ini argument.
        /// </summary>
        string m_LaunchConfigurationFile;
        /// <summary>
        /// Kept with m_bUseTaskAssociation so ViewExplorer can launch a second process from the
        /// same folder with the same executable choice.
        /// </summary>
        string m_taskProviderPath;
        bool m_bUseTaskAssociation;
        
        /// <summary>
        /// Signalled by Callback when the worker's exchange ends, or by m_listenerProc_Exited.
        /// SendRequest resets it before each request and then waits on it.
        /// </summary>
        private ManualResetEvent manualResetEvent =
             new ManualResetEvent(false);

        /// <summary>
        /// bUseTaskAssociation is both input and output. It is forced to false when the launcher
        /// ini (32-bit case) or eclipse.exe under taskProviderPath is missing, so the caller learns
        /// which executable was actually launched.
        /// </summary>
        public CcWanPipesClient(IPipesErrorHandler errorHandler,
            ref bool bUseTaskAssociation,             
            string taskProviderPath,
            bool bIsTaskProvider64bitProc)
        {
            m_errorHandler = errorHandler;

            // Two fresh GUID-based names per instance, so separate clients never share pipes; both
            // reach the process on its command line.
            var requestName  = GeneratePipeName();
            var responseName = GeneratePipeName();

            // launch the CCRC                                    
            m_listenerProc = new Process();

            // For a 64-bit task provider m_LaunchConfigurationFile stays null, and the ini
            // existence check below is skipped for it.
            if (!bIsTaskProvider64bitProc)
            {
                m_LaunchConfigurationFile = GetLaunchConfigurationFile();
            }

            if (bUseTaskAssociation)
            {
                if (!bIsTaskProvider64bitProc && !File.Exists(m_LaunchConfigurationFile))
                {
                    bUseTaskAssociation = false;   // wrong ccvsrtcintegration.ini or not found
                    HandleError(Resources.ERR_CONFIG_FILE_FAULT);
                }
                else if (!File.Exists(taskProviderPath + "\\" + StringConstants.ECLIPSE_EXECUTABLE))
                {
                    bUseTaskAssociation = false;   // wrong path for eclipse.exe
                    HandleError(Resources.ERR_TASK_PROVIDER_DOESNT_EXIST);
                }
            }

            // Stored after the checks so ViewExplorer uses the same, possibly downgraded, choice.
            m_bUseTaskAssociation = bUseTaskAssociation;
            m_taskProviderPath    = taskProviderPath;
            
            // With association eclipse.exe is run from taskProviderPath; without it ctexplorer.exe
            // is run from the parent of this assembly's folder.
            m_listenerProc.StartInfo.FileName = bUseTaskAssociation ?
                    StringConstants.ECLIPSE_EXECUTABLE : StringConstants.CCRC_EXECUTABLE;
            
            string args = string.Empty;
            var oldCurrentDirectory = Directory.GetCurrentDirectory();

            args += StringConstants.LANG_ARG;  // language
            // Produces an Eclipse-style locale: a UI culture of en-US gives "-nl en_US".
            args += CultureInfo.CurrentUICulture.Name.Replace('-', '_');            

            // if integrated with the Task Providers, we need this parameter - except
            // if the Task Provider is 64-bit; then the ini file is not specified
            // on the command line.

            if (bUseTaskAssociation && !bIsTaskProvider64bitProc)
            { 
                // Appends the quoted ini path, e.g. --launcher.ini "<assembly
                // folder>\ccvsrtcintegration.ini".
                args += string.Format(StringConstants.LAUNCH_ARGS, m_LaunchConfigurationFile);
            }

            args += " -nosplash";  // do not show the CCRC splash screen

            // Mandatory params on Eclipse command line
            args += " -product com.ibm.rational.team.client.integration.product";
            args += " -application com.ibm.rational.team.client.integration.application";

            if (!bUseTaskAssociation)
            {
                // personal profile location, aka user.home (when not launched from other IDE)
                args += " -configuration @user.home/.Rational/CTE8/integration";
                args += " -data @user.home/.Rational/CTE8/workspace";                    
            }

            // Stays last: the Eclipse launcher passes everything after -vmargs to the Java VM,
            // which is how the two pipe names reach the listener as system properties.
            args += string.Format(StringConstants.LISTENER_VM_ARGS,
                           requestName, responseName);

            m_listenerProc.StartInfo.Arguments = args;

            m_uiCultureName = CultureInfo.CurrentUICulture.Name;

            string ccrcDirectory = bUseTaskAssociation ? taskProviderPath
                                                       : GetCCRCDirectory();
            // The process-wide current directory is switched so the bare executable name is looked
            // up in ccrcDirectory. The finally block restores it whether or not Start throws.
            Directory.SetCurrentDirectory(ccrcDirectory);

            Trace.WriteLine("Current Directory:" + Directory.GetCurrentDirectory());

            m_listenerProc.EnableRaisingEvents = true; // enable Exited event
            // The handler releases SendRequest's wait if the process dies while a request is in
            // flight.
            m_listenerProc.Exited += new EventHandler(m_listenerProc_Exited);            

            try
            {
                m_listenerProc.Start();
            }
            catch (Exception est)
            {
                HandleError(string.Format(CultureInfo.CurrentCulture, Resources.ERR_CCRC_START, est.Message, ccrcDirectory + "\\" + m_listenerProc.StartInfo.FileName));

                Trace.WriteLine(est.ToString());
                // Marks the client as permanently busy. No pipes are created below, and every
                // later SendRequest is refused with null.
                m_isWaiting = true;
            }
            finally
            {
                Directory.SetCurrentDirectory(oldCurrentDirectory);
            }

            // m_isWaiting starts false from its field initializer, so it is still false here only
            // when Start succeeded.
            if (m_isWaiting == false)
            {
                // The pipes are only created here; SendRequestAsync connects them on each request
                // while the process is running.
                m_requestPipe = new NamedPipeWrapper(requestName, (uint)NamedPipeWrapper.PIPE_ACCESS_MODE.PIPE_ACCESS_OUTBOUND);
                m_responsePipe = new NamedPipeWrapper(responseName, (uint)NamedPipeWrapper.PIPE_ACCESS_MODE.PIPE_ACCESS_INBOUND);
            }
        }

        /// <summary>
        /// Returns full pipe name for the specified pipe name.
        /// </summary>
        /// <param name="pipe">Name of the pipe.</param>
        /// <returns>String containing the full pipe name.</returns>
        private string GeneratePipeName(string pipe)
        {
            // For a GUID string g this returns \\.\pipe\ followed by g.
            return StringConstants.PIPE_PREFIX + pipe;
        }

        /// <summary>
        /// Generates a unique pipe name.
        /// </summary>
        /// <returns>String containing the pipe name.</returns>
        private string GeneratePipeName()
        {
            return GeneratePipeName(Guid.NewGuid().ToString());
        }

        private string GetCCRCDirectory()
        {
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string folderPath = Path.GetDirectoryName(dllPath);

            // For an assembly at C:\a\b\x.dll this returns C:\a.
            return Path.GetDirectoryName(folderPath);     // parent folder of the assembly's folder
        }

        private string GetLaunchConfigurationFile()
        {
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string folderPath = Path.GetDirectoryName(dllPath);

            // For an assembly in C:\a\b this gives C:\a\b\ccvsrtcintegration.ini.
            return string.Format(StringConstants.LAUNCH_CONFIG_FILE, folderPath);
        }

        private void HandleError(string errorMsg)
        {
            if (m_errorHandler != null)
                m_errorHandler.HandleError(errorMsg);
        }

        /// <summary>
        /// Copies each Hashtable entry by reflection onto the public field of obj that its key
        /// names. Every key must match a public field name exactly, and each value must be
        /// assignable to that field's type. With null properties, obj comes back with its default
        /// field values.
        /// </summary>
        public object PopulateFields(object obj, Hashtable properties)
        {
            if (properties != null)
            {
                Type type = obj.GetType();

                foreach (string key in properties.Keys)
                {
                    FieldInfo f = type.GetField(key);
                    f.SetValue(obj, properties[key]);
                }
            }
            return obj;
        }

        /// <summary>
        /// With both pipes connected the explorer is asked to shut down through the normal request
        /// path; otherwise the process is killed if still running. Any exception is swallowed so
        /// the pipes are always disconnected. After a failed start there are no pipes: false.
        /// </summary>
        public bool ShutDownServer(int dialogOwnerHwnd)
        {
            try
            {
                object[] mparams = new object[] { dialogOwnerHwnd };

                // The request is sent only over connected pipes; SendRequest names the remote call
                // ShutDownServer after this method.
                if (m_requestPipe.IsConnected && m_responsePipe.IsConnected)
                {
                    SendRequest(mparams);
                }
                else
                {
                    // Without connected pipes the explorer cannot be asked to exit, so a process
                    // that is still running is killed.
                    if (!m_listenerProc.HasExited)
                        m_listenerProc.Kill();
                }
            }
            catch
            { }

            // The response pipe is disconnected only if the request pipe's Disconnect returned
            // true.
            return m_requestPipe != null && m_requestPipe.Disconnect() && m_responsePipe.Disconnect();

        }

        /// <summary>
        /// Like every wrapper below, packs its arguments in the order the remote method takes them
        /// and lets SendRequest derive the remote name from this method's name. Renaming a public
        /// method therefore changes the request it sends. A null reply passes through the bool[]
        /// cast as null.
        /// </summary>
        public bool[] AddToSource(int dialogOwnerHwnd, Array pathNames, bool bSilent)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames, bSilent };

            return (bool[]) SendRequest(mparams);
        }

        public bool[] Checkin(int dialogOwnerHwnd, Array pathNames, bool bSilent)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames, bSilent };

            return (bool[])SendRequest(mparams);
        }

        public bool[] Checkout(int dialogOwnerHwnd, Array pathNames, bool bSilent)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames, bSilent };

            return (bool[])SendRequest(mparams);
        }

        /// <summary>       
        /// Get Information regarding the specified path/pathname.
        /// </summary>
        /// <remarks>        
        /// The information returned only for the item specified in the request that can have values that
        /// ClearCase Administrators want to consider (i.e: the file is checkedout and hijacked).
        /// This function is used to determine state of item.
        /// </remarks>
        /// <param name="pathname">        
        /// The pathname for which to obtain information.
        /// </param>
        /// <param name="bforceServerCall">        
        /// true the latest information is returned obtained from the server.
        /// false the information returned is obtained from the view server if available.
        /// </param>
        /// <returns>        
        /// The CopyAreaItemInfo object containg the information.
        /// </returns>
        public CopyAreaItemInfo GetItemInfo(int dialogOwnerHwnd, string pathName, bool bforceServerCall)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, bforceServerCall };

            // Passes showProgress false on to RequestEvent subscribers.
            Hashtable properties = (Hashtable) SendRequest(mparams, false);

            // A null reply yields a CopyAreaItemInfo with every field at its default.
            return (CopyAreaItemInfo) PopulateFields(new CopyAreaItemInfo(), properties);

        }

        public bool[] Hijack(int dialogOwnerHwnd, Array pathNames)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames };

            return (bool[]) SendRequest(mparams);
        }

        public bool[] Move(int dialogOwnerHwnd, Array pathNames, string newDir)
        {           
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames, newDir };

            return (bool[]) SendRequest(mparams);
        }

        public bool[] Remove(int dialogOwnerHwnd, Array pathNames)
        {           
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames };

            return (bool[]) SendRequest(mparams);
        }

        public bool Rename(int dialogOwnerHwnd, string pathName, string newLeaf)
        {           
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, newLeaf };

            return (bool)SendRequest(mparams);
        }

        public bool[] UndoCheckOut(int dialogOwnerHwnd, Array pathNames, bool bSilent)
        {           
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames, bSilent };

            return (bool[])SendRequest(mparams);
        }

        public bool[] UndoHijack(int dialogOwnerHwnd, Array pathNames)
        {           
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames };

            return (bool[])SendRequest(mparams);
        }

        public bool[] Update(int dialogOwnerHwnd, Array pathNames, bool updateView, bool showLocalViews)
        {           
            object[] mparams = new object[] { dialogOwnerHwnd, pathNames, updateView, showLocalViews };

            return (bool[])SendRequest(mparams);
        }

        /// <summary>
        /// Makes up to two requests in sequence. The browse reply is a Hashtable from id to
        /// headline; when it holds a non-empty id, that activity is made current through
        /// SetCurrentActivity with bFetchFromServer true before returning true.
        /// </summary>
        public bool BrowseStreamActivities(int dialogOwnerHwnd, string bstrView, out string id, out string headline)
        {
            id = null;
            headline = null;

            object[] mparams = new object[] { dialogOwnerHwnd, bstrView };

            Hashtable properties = (Hashtable) SendRequest(mparams);
            if (properties != null)
            {
                // With several entries, the last one in Hashtable enumeration order wins.
                foreach (string key in properties.Keys)
                {
                    id = key;
                    headline = (string)properties[key];
                }

                if ((id != null) && (id.Length > 0))
                {
                    // The first SendRequest has already cleared m_isWaiting, so this nested
                    // request is accepted; its remote name is SetCurrentActivity.
                    SetCurrentActivity(dialogOwnerHwnd, bstrView, id, true);
                    return true;
                }
            }

            return false;
        }

        public bool DeliverDefault(int dialogOwnerHwnd, string pathName, bool showLocalViews)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, showLocalViews };

            return (bool)SendRequest(mparams);
        }

        public bool DeliverAdvanced(int dialogOwnerHwnd, string pathName, bool showLocalViews)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, showLocalViews };

            return (bool)SendRequest(mparams);
        }

        /// <summary>
        /// Returns true whenever a Hashtable arrives, even an empty one; in that case ID and
        /// headline stay null.
        /// </summary>
        public bool GetCurrentActivity(int dialogOwnerHwnd, string pathName, out string ID, out string headline)
        {
            ID = null;
            headline = null;

            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            Hashtable properties = (Hashtable)SendRequest(mparams, false);

            if (properties != null)
            {
                foreach (string key in properties.Keys)
                {
                    ID = key;
                    headline = (string)properties[key];
                }

                return true;
            }

            return false;
        }

        public bool GetStreamActivities(int dialogOwnerHwnd, string pathName, out Array IDs, out Array headlines)
        {
            IDs = null;
            headlines = null;

            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            Hashtable properties = (Hashtable)SendRequest(mparams);
            if (properties != null)
            {
                IDs = new string[properties.Count];
                headlines = new string[properties.Count];
                // Hashtable enumerates Keys and Values in matching order, so IDs[i] pairs with
                // headlines[i]. Both copies need every key and value to be a string.
                properties.Keys.CopyTo(IDs, 0);
                properties.Values.CopyTo(headlines, 0);

                return true;
            }

            return false;
        }

        public string[] JoinProject(int dialogOwnerHwnd)
        {
            object[] mparams = new object[] { dialogOwnerHwnd };

            return (string[])SendRequest(mparams);
        }

        public bool MakeBaseline(int dialogOwnerHwnd, string pathName)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            return (bool)SendRequest(mparams);
        }

        public bool RebaseDefault(int dialogOwnerHwnd, string pathName, bool showLocalViews)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, showLocalViews };

            return (bool)SendRequest(mparams);
        }

        public bool RebaseAdvanced(int dialogOwnerHwnd, string pathName, bool showLocalViews)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, showLocalViews };

            return (bool)SendRequest(mparams);
        }

        public bool RecommendBaseline(int dialogOwnerHwnd, string pathName)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            return (bool)SendRequest(mparams);
        }

        /// <summary>
        /// The reply is discarded; problems surface only through HandleError.
        /// </summary>
        public void SetCurrentActivity(int dialogOwnerHwnd, string pathName, string activitySelector, bool bFetchFromServer)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, activitySelector, bFetchFromServer };

            SendRequest(mparams);
        }

        public bool ShowActivities(int dialogOwnerHwnd, string pathName)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            return (bool)SendRequest(mparams);
        }

        public bool ComparePredecessor(int dialogOwnerHwnd, string pathName)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            return (bool)SendRequest(mparams);
        }

        public string[] CreateView(int dialogOwnerHwnd)
        {
            object[] mparams = new object[] { dialogOwnerHwnd };

            return (string[])SendRequest(mparams);
        }

        public bool FindMerge(int dialogOwnerHwnd, string pathName, bool showLocalViews)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, showLocalViews };

            return (bool)SendRequest(mparams);
        }

        public string[] GetLocalViews(int dialogOwnerHwnd)
        {
            object[] mparams = new object[] { dialogOwnerHwnd };

            return (string[])SendRequest(mparams);
        }

        public bool GetProperties(int dialogOwnerHwnd, string pathName, int objectType)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, objectType };

            return (bool)SendRequest(mparams);
        }

        /// <summary>
        /// Returns the view information for the specified path/pathname.
        /// </summary>
        /// <param name="pathname">
        /// The pathname for which to obtain information.
        /// </param>
        /// <returns>
        /// The WanViewInfo object containg the information.
        /// </returns>
        public WanViewInfo GetViewInfo(int dialogOwnerHwnd, string pathName)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            // As in GetItemInfo, progress is off, and a null reply gives a WanViewInfo with
            // default fields.
            Hashtable properties = (Hashtable)SendRequest(mparams, false);

            return (WanViewInfo)PopulateFields(new WanViewInfo(), properties);
        }

        public bool History(int dialogOwnerHwnd, string pathName)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            return (bool)SendRequest(mparams);
        }

        public bool SetConfigSpec(int dialogOwnerHwnd, string pathName, bool showLocalViews)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, showLocalViews };

            return (bool)SendRequest(mparams);
        }

        public bool RemoveView(int dialogOwnerHwnd, string pathName, bool showLocalViews)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, showLocalViews };

            return (bool)SendRequest(mparams);
        }

        public bool ShowUserPreferences(int dialogOwnerHwnd)
        {
            object[] mparams = new object[] { dialogOwnerHwnd };

            return (bool)SendRequest(mparams);
        }

        /// <summary>
        /// Opens a separate explorer as a new process with no arguments and no pipes. The client
        /// does not track it, and it runs from the same folder as the listener process.
        /// </summary>
        public void ViewExplorer()
        {
            Process ccrcProc = new Process();

            ccrcProc.StartInfo.FileName = m_bUseTaskAssociation ?
                     StringConstants.ECLIPSE_EXECUTABLE : StringConstants.CCRC_EXECUTABLE;

            var oldCurrentDirectory = Directory.GetCurrentDirectory();
            string ccrcDirectory = m_bUseTaskAssociation ? m_taskProviderPath
                                                     : GetCCRCDirectory();
            // Same directory swap as the constructor; the finally block restores it even after the
            // early return in catch.
            Directory.SetCurrentDirectory(ccrcDirectory);
            try
            {
                ccrcProc.Start();
            }
            catch (Exception est)
            {
                HandleError(string.Format(CultureInfo.CurrentCulture, Resources.ERR_CCRC_START, est.Message, ccrcDirectory + "\\" + ccrcProc.StartInfo.FileName));

                Trace.WriteLine(est.ToString());
                return;
            }
            finally
            {
                Directory.SetCurrentDirectory(oldCurrentDirectory);
            }
        }

        public bool VTree (int dialogOwnerHwnd, string pathName)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathName };

            return (bool)SendRequest(mparams);
        }

        /// <summary>
        /// Create Web Workspace.
        /// </summary>
        /// <param name="pathName">
        /// The pathname of view to Create Web Workspace.
        /// </param>
        public bool Connect(int dialogOwnerHwnd, string pathname)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathname };

            return (bool)SendRequest(mparams);
        }

        /// <summary>
        /// Destroy Web Workspace.
        /// </summary>
        /// <param name="pathName">
        /// The pathname of view to destroy Web Workspace.
        /// </param>
        public bool Disconnect(int dialogOwnerHwnd, string pathname)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathname };

            return (bool)SendRequest(mparams);
        }

        /// <summary>        
        /// Get information regarding Web Workspace for the specified view pathname.
        /// </summary>
        /// <remarks>        
        /// The information returned contains a hastable will WebViewProperties and their values.
        /// </remarks>
        /// <param name="pathName">        
        /// The pathname for view for which to obtain web workspace properties.
        /// </param>        
        public Hashtable GetWebViewInfo(int dialogOwnerHwnd, string pathname)
        {
            object[] mparams = new object[] { dialogOwnerHwnd, pathname };

            // The Hashtable is returned as-is, without PopulateFields, and progress is off.
            return (Hashtable) SendRequest(mparams, false);
        }

        /// <summary>
        /// Get information whether Automatic View creation is supported.
        /// </summary>       
        public bool IsAutomaticViewSupported(int dialogOwnerHwnd)
        {
            object[] mparams = new object[] { dialogOwnerHwnd };

            return (bool)SendRequest(mparams);
        }


        /// <summary>        
        /// Search view for various items.
        /// </summary>
        /// <param name="pathName">        
        /// The pathname for view to serach.
        /// </param>
        /// <param name="viewPrivate">        
        /// True if private files need to be returned.
        /// </param>
        /// <param name="hijacked">        
        /// True if hijacked files need to be returned.
        /// </param>
        /// <param name="checkedout">        
        /// True if chekedout files need to be returned.
        /// </param>
        /// <param name="recurse">        
        /// True to Recurseif subdirectories need to be searched.
        /// </param>
        public string[] Search(int dialogOwnerHwnd,string pathName, bool viewPrivate, bool hijacked,
                    bool checkedout, bool recurse, bool recurseIntoExcludedFolders)
        {
            // Seven positional arguments; their order must match the remote Search handler.
            object[] mparams = new object[] { dialogOwnerHwnd, pathName, viewPrivate, hijacked,
                               checkedout, recurse, recurseIntoExcludedFolders};

            return (string[])SendRequest(mparams);
        }
        /// <summary>
        /// Start dynamic view
        /// </summary>
        public bool StartDynamicView(int dialogOwnerHwnd)
        {
            object[] mparams = new object[] { dialogOwnerHwnd };

            return (bool)SendRequest(mparams);
        }
        

        /// <summary>
        /// RequestEvent fires on the pool thread with the request string and caption; ResponseEvent
        /// fires on the calling thread with the raw response.
        /// </summary>
        public event PipesRequestEventHandler  RequestEvent;
        public event PipesResponseEventHandler ResponseEvent;

        // Handles synchronous version of the request
        private object SendRequest(object[] mparams)
        {
            // This overload shows progress; GetItemInfo, GetCurrentActivity, GetViewInfo and
            // GetWebViewInfo call the two-argument overload with false instead.
            return SendRequest(mparams, true);
        }

        /// <summary>
        /// True while a request is in flight. It stays true for good after a failed start or a
        /// response that cannot be deserialized, and while it is true every request is refused with
        /// null.
        /// </summary>
        private  bool m_isWaiting = false;

        // Handles synchronous version of the request
        private object SendRequest(object[] mparams, bool showProgress)
        {
            // Walks up from this frame to the first frame whose method name differs from the one
            // before it, which skips both SendRequest overloads. For Checkin calling
            // SendRequest(mparams) calling SendRequest(mparams, true), frames 0 and 1 are
            // SendRequest and frame 2 is Checkin, so lastName becomes Checkin and the request
            // targets RequestHandler.Checkin.
            var st = new StackTrace();
            string     lastName = null;
            int index = 0;
            while (true)
            {
                StackFrame sf = st.GetFrame(index);
                MethodBase mb = sf.GetMethod();

                bool itsdone = false;
                if ((lastName != null) && (lastName != mb.Name))
                {
                    itsdone = true;
                }
                lastName = mb.Name;

                if (itsdone)
                {
                    break;
                }
                ++index;
            }

            // One request at a time; a refusal is only traced, and the caller sees null.
            if (m_isWaiting == true)
            {
                Trace.WriteLine("Request Refused: " + lastName);
                return null;
            }

            SendRequestDelegate d = new SendRequestDelegate(SendRequestAsync);

            // Set before the worker starts, so any request made while this one is pending,
            // including one from a RequestEvent handler, is refused.
            m_isWaiting = true;
            // Cleared before the worker starts so a signal left over from an earlier request or
            // exit does not release the wait early.
            manualResetEvent.Reset();
            // Runs SendRequestAsync on a pool thread; Callback signals manualResetEvent when it
            // completes.
            IAsyncResult r = d.BeginInvoke(lastName, mparams, showProgress, new AsyncCallback(Callback), null);

            // Set by Callback when the worker finishes, or by m_listenerProc_Exited.
            manualResetEvent.WaitOne();
            var response = string.Empty;

            // Once the process has exited, the worker's result is not collected and response stays
            // empty; that empty string still goes to ResponseEvent and the deserializer.
            if (!m_listenerProc.HasExited)
            {
                response = d.EndInvoke(r);
            }

            m_isWaiting = false;

            if (ResponseEvent != null)
            {
                ResponseEvent(this, new PipesResponseEventArgs(response));
            }
            Hashtable faultResponse = null;

            object returnObject;
            try
            {
                // Returns the decoded reply; a fault reply fills faultResponse instead.
                returnObject = m_deserializer.GetResponse(response, out faultResponse);

                // A fault is reported with the remote method name and its faultString, and the
                // decoded object is still returned.
                if (faultResponse != null)
                {
                    string faultmessage = (string)faultResponse["faultString"];
                    HandleError(string.Format(CultureInfo.CurrentCulture, Resources.ERR_FAULT, lastName, faultmessage));
                }

                return returnObject;
            }
            catch (Exception est)
            {
                // Any failure here is treated as the explorer having terminated, and the client
                // stops accepting requests for good.
                m_isWaiting = true;
                HandleError(Resources.ERR_CCRC_TERMINATED);

                Trace.WriteLine(est.ToString());

                return null;
            }
        }

        /// <summary>
        /// Signature used for BeginInvoke and EndInvoke; its string result is the raw response.
        /// </summary>
        private delegate string SendRequestDelegate(string mname, object[] mparams, bool showProgress);

        /// <summary>
        /// Runs on the pool thread. It serializes the call, raises RequestEvent, connects the
        /// pipes, writes the request and reads the reply.
        /// </summary>
        private string SendRequestAsync(string mname, object[] mparams,
                                              bool showProgress)
        {
            var request = m_serializer.GetRequestString("RequestHandler." + mname, 
                                                         mparams);

            if (RequestEvent != null)
            {
                // The captured UI culture is applied to this pool thread so the caption is
                // formatted in the constructing thread's culture. This only happens when
                // RequestEvent has subscribers.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(m_uiCultureName, false);

                var caption = string.Format(CultureInfo.CurrentUICulture, Resources.IDS_STATUS_MSG, mname);
                RequestEvent(this, new PipesRequestEventArgs(request, caption, showProgress));
            }
           
            if (!m_listenerProc.HasExited )
            {
                // Connects on every request while the process runs. The response pipe is tried
                // only after the request pipe connects, and a failure is reported but the write
                // below is still attempted.
                if ( ! ( m_requestPipe.Connect () && m_responsePipe.Connect () ) )
                {
                    HandleError(Resources.ERR_CONNECT);
                }
            }

            m_requestPipe.Write(request);
            // When the first read yields no extractable XML response, the next read is returned
            // as-is instead.
            var response = m_deserializer.ExtractXmlResponse(m_responsePipe.Read());
            if (response != null)
            {
                return response;
            }

            return m_responsePipe.Read();
        }

        void Callback(IAsyncResult asr)
        {
            // Runs on the pool thread after SendRequestAsync returns, and wakes SendRequest.
            manualResetEvent.Set();
        }

        private void m_listenerProc_Exited(object sender, EventArgs e)
        {
            // Releases a waiting SendRequest when the explorer exits; SendRequest then skips
            // EndInvoke.
            manualResetEvent.Set();
        }
    }
}
