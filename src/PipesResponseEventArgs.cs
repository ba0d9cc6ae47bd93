/*
 * Read-only event data for ResponseEvent, holding the raw response text, which is empty when the
 * explorer exited before its reply was collected.
 */
using System;

namespace CcWanPipesClientLib
{
    public delegate void PipesResponseEventHandler(object sender, PipesResponseEventArgs e);

    public class PipesResponseEventArgs : EventArgs
    {
        private string m_response;

        public PipesResponseEventArgs(string response)
        {
            m_response = response;
        }

        public string ResponseString
        {
            get
            {
                return m_response;
            }
        }
    }
}
