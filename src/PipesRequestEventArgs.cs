/*
 * Read-only event data for RequestEvent, fixed at construction: the serialized request, a
 * localized caption naming the remote method, and whether progress should be shown.
 */
using System;

namespace CcWanPipesClientLib
{
    public delegate void PipesRequestEventHandler(object sender, PipesRequestEventArgs e);

    public class PipesRequestEventArgs : EventArgs
    {
        private string m_request;
        private string m_progressMsg;
        private bool m_showProgress;

        public PipesRequestEventArgs(string request, string msg, bool showProgress)
        {
            m_request = request;
            m_progressMsg = msg;
            m_showProgress = showProgress;
        }

        public string RequestString
        {
            get
            {
                return m_request;
            }
        }

        public string ProgressMessage
        {
            get
            {
                return m_progressMsg;
            }
        }

        /// <summary>
        /// False for GetItemInfo, GetCurrentActivity, GetViewInfo and GetWebViewInfo; true for
        /// every other request.
        /// </summary>
        public bool ShowProgress
        {
            get
            {
                return m_showProgress;
            }
        }
    }
}
