/*
 * Builds the line manager from TAPI's provider handle and line-create callback. It sets up Line
 * and CyterenConnector for the current terminal server mode, then makes the lookup tables and call
 * manager before setting up any lines. Lines added later are announced to TAPI through that
 * callback with LINE_CREATE.
 */
using System;
using System.Collections.Generic;
using Cyteren.TspRegistry.Contract;

namespace Cyteren.Tsp.Telephony {
	internal partial class LineManager {

		private const uint LINE_CREATE = 19;

		/// <summary>TAPI's lpfnLineCreateProc, given to TSPI_providerEnumDevices.</summary>
		private LINEEVENT lineCreateProc;

		public unsafe LineManager(IntPtr providerHandle, LINEEVENT lineCreateProc) {
			this.providerHandle = (HPROVIDER__*)providerHandle;
			this.lineCreateProc = lineCreateProc;
			terminalServerMode = GetTerminalServerModeEnabled();
			log.DebugFormat("LineManager: Starting, terminal server mode is {0}", terminalServerMode);
			// The mode is read once; both classes get it before any line is made.
			Line.SetUp(terminalServerMode);
			CyterenConnector.SetUp(terminalServerMode);
			callManager = new CallManager();
			linesByHandle = new Dictionary<IntPtr, Line>();
			linesById = new Dictionary<uint, Line>();
			linesByWindowsName = new Dictionary<string, Line>();
			callbackMonitor = new object();
			if (terminalServerMode) {
				rsTspClient = new RsTspClient(this);
				InitTsLines();
			} else {
				InitNonTsLine();
			}
		}

		public CallManager CallManager {
			get {
				return callManager;
			}
		}

		/// <summary>Tells TAPI of a line that came after enumeration; the line handle is the
		/// temporary id that TSPI_providerCreateLineDevice gets back.</summary>
		private unsafe void FireLineCreate(Line line) {
			log.DebugFormat("FireLineCreate: TAPI  <---  TSP # LINE_CREATE for {0}", line.Name);
			line.Enumerate();
			// Holding callbackMonitor serializes this call into TAPI with any other code that
			// locks the same object.
			lock (callbackMonitor) {
				TapiNative.LineEventProc(lineCreateProc, null, null, LINE_CREATE, (ulong)providerHandle, (ulong)line.Handle.ToInt64(), 0);
			}
		}
	}
}
