/*
 * Handles TAPI's lineOpen for a line. Under the line's own monitor it stores TAPI's line handle
 * and event callback, marks the line open, and then tries to connect.
 */
using System;
using System.Threading;

namespace Cyteren.Tsp.Telephony
{
    partial class Line
    {
        private LINEEVENT m_EventProc;

        // Callback by Tapi Service Provider: TSPI_lineOpen
        public unsafe void Open(IntPtr htLine, LINEEVENT eventProc)
        {
            Monitor.Enter(this);
            try
            {
                log.DebugFormat("Open: TAPI  --->  TSP # LineOpen() for {0}", Name);
                m_TapiHandle = (HTAPILINE__*)htLine;
                m_EventProc = eventProc;
                m_Open = true;
                TryConnect();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
