using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Collections;
using System.Collections.Generic;
using log4net;

using Cyteren.Integration.Uci.V20;
using Cyteren.TspRegistry.Contract;
using Microsoft.Win32;

namespace Cyteren.Tsp.Telephony {
	/// <summary>Provides access to TSP lines by some methods.</summary>
	internal partial class LineManager : MarshalByRefObject, IRegistryEventListener, IDisposable {

		private static readonly ILog log = LogManager.GetLogger(typeof(LineManager));

		/// <summary>TAPI error code LINEERR_INVALLINEHANDLE.</summary>
		private const int LINEERR_INVALLINEHANDLE = unchecked((int)0x8000002B);
		
		/// <summary>Maps Line object to the line handle lineInitialize
		/// returns. linesByHandle is an IDictionary so we can search
		/// for added elements.</summary>
		private IDictionary<IntPtr, Line> linesByHandle;
		/// <summary>Maps Line object to the line device id position
		/// in the line array handed over by lineSetTollListW.
		/// linesById is an IDictionary so we can search for added
		/// elements.</summary>
		private IDictionary<uint, Line> linesById;
		/// <summary>Maps Windows user name to pbx interface line
		/// instance</summary>
		private IDictionary<string, Line> linesByWindowsName;
		/// <summary>Be used for the line operations.</summary>
		private object callbackMonitor;
		private CallManager callManager;
		/// <summary>TAPI gives this to TSPI_providerInit.</summary>
		private unsafe HPROVIDER__* providerHandle;
		/// <summary>
		/// Counter of lines. Is used for the line handle of newly created lines.
		/// </summary>
		private uint lineCounter = 0;
		/// <summary>
		/// There are two different modes of operation, one for usage in a terminal server environment
		/// and one for not-terminal servers
		/// </summary>
		private bool terminalServerMode = false;
		/// <summary>
		/// An instance of the rsTspClient used to find information about the line status.
		/// </summary>
		private RsTspClient rsTspClient;
		/// <summary>Creates a new Line instance.</summary>
		private Cyteren.Tsp.Telephony.Line CreateLine(WinClientInformation wcInfo) {
			// make line number serialized to support multi session mode
			lock (this) {
				// Pre-incrementing from zero means the first line gets handle 1 and later lines
				// get 2, 3 and so on, so no line ever has handle 0. The counter is never
				// decremented, so handles are not reused.
				IntPtr lineHandle = new IntPtr((int)++lineCounter);
				return new Line(lineHandle, wcInfo, callbackMonitor, callManager, rsTspClient);
			}
		}

		/// <summary>Adds an already created Line instance.</summary>
		private void AddLine(Line line) {
			lock (this) {
				IntPtr lineHandle = line.Handle;
				// A line whose handle or Windows user name is already mapped is not added.
				if (!linesByHandle.ContainsKey(lineHandle) && (line.WcInfo.WindowsUserName == null || !linesByWindowsName.ContainsKey(line.WcInfo.WindowsUserName))) {
					linesByHandle.Add(line.Handle, line);
					if (line.WcInfo.WindowsUserName != null) {
						linesByWindowsName.Add(line.WcInfo.WindowsUserName, line);
					}
					log.DebugFormat("AddLine: Added {0} with id {1}",
						line.Name, line.DeviceId);
				} else {
					log.WarnFormat("AddLine: Cannot add {0} with handle 0x{1:X8} that is allready present",
						line.Name, (int)lineHandle);
				}
			}
		}

		public Line FindByHandle(IntPtr handle) {
			Line result = null;
			lock(this) {
				linesByHandle.TryGetValue(handle, out result);
				if (result == null) {
					// An unknown handle is reported to TAPI as an invalid line handle rather than
					// as null. FindByWindowsName, by contrast, returns null.
					throw new TapiException(String.Format("Line with handle 0x{0:X8} not present", (int)handle), LINEERR_INVALLINEHANDLE);
				}
			}
			return result;
		}

		public Line FindById(uint deviceId) {
			Line result = null;
			lock(this) {
				linesById.TryGetValue(deviceId, out result);
				if (result == null) {
					throw new TapiException("Invalid line device id " + deviceId, LINEERR_INVALLINEHANDLE);
				}
			}
			return result;
		}

		/// <summary>Finds a Line instance by its associated Windows user name.
		/// </summary>
		public Line FindByWindowsName(string wci) {
			Line result = null;
			lock(this) {
				linesByWindowsName.TryGetValue(wci, out result);
			}
			return result;
		}

		public void LineClose(IntPtr lineHandle) {
			FindByHandle(lineHandle).Close();
		}

		/// <summary>
		/// Called by lineSetTollList. Seems to be the signal to switch
		/// all newly enumerated lines to OK (OK to call LINE_LINEDEVSTATE).
		/// </summary>
		public void InitLineDeviceIdBase(uint lineDeviceIdBase) {
			lock( this ) {
				log.Debug("InitLineDeviceIdBase: Using device id base " + lineDeviceIdBase);
				foreach (Line line in linesByHandle.Values) {
					if (line.State == LineState.Enumerated) {
						// Device ids are handed out consecutively from the base, and only to
						// Enumerated lines, in the order linesByHandle enumerates. For example,
						// base 5 with three enumerated lines gives ids 5, 6 and 7.
						uint lineDeviceId = lineDeviceIdBase++;
						FirstTimeActivateLine(line, lineDeviceId);
					}
				}
			}
		}

		public uint GetNumLines() {
			uint result = 0;
			lock(this) {
				// Counts every added line, whatever its state, including inactive ones.
				result = (uint)linesByHandle.Count;
			}
			return result;
		}

		public void FirstTimeActivateLine(Line line, uint lineDeviceId) {
			lock(this) {
				if (line.State == LineState.Enumerated ||
					line.State == LineState.Unknown) {
					line.Activate(lineDeviceId);
					// Add throws if the device id is already mapped. Lines not in Enumerated or
					// Unknown state are skipped and never re-added.
					linesById.Add(line.DeviceId, line);
				}
			}
		}

		public object CallbackMonitor {
			get {
				return callbackMonitor;
			}
		}

		public bool TerminalServerModeEnabled {
			get {
				return terminalServerMode;
			}
		}

		/// <Callback>TspRegServ</Callback>
		public virtual void ClientRegistered(Cyteren.TspRegistry.Contract.WinClientInformation wci) {
			log.DebugFormat("ClientRegistered: TSP   <---  TspRegServ # ClientRegistered(wci={0})", wci);
			UpdateLine(wci);
		}

		/// <Callback>TspRegServ</Callback>
		public virtual void ClientUnregistered(Cyteren.TspRegistry.Contract.WinClientInformation wci) {
			log.DebugFormat("ClientUnregistered: TSP   <---  TspRegServ # ClientUnregistered(wci={0})", wci);
			InactivateLine(wci);
		}

		private void InitTsLines() {
			lock (this) {
				ICollection<WinClientInformation> clients = rsTspClient.GetClients();
				if (clients != null) {
					foreach (WinClientInformation wci in clients) {
						InitLine(wci);
					}
				}
			}
		}

		private void InitNonTsLine() {
			// Communication with PBX-Interface via IPC/TCP
			WinClientInformation wci = new WinClientInformation(UciServerConstants.IpcPortToTsp, null, null);
			InitLine(wci);
		}

		private void InitLine(WinClientInformation info) {
			// Monitor locks are reentrant, so CreateLine and AddLine can lock this again while it
			// is held here.
			lock (this) {
				Line line = CreateLine(info);
				AddLine(line);
				line.Enumerate();
			}
		}

		private void UpdateLine(WinClientInformation info) {
			lock (this) {
				Line line = FindByWindowsName(info.WindowsUserName);
				if (line == null) {
					// Something bad happened - we didn't get a register
					// event before. Register the new registration now.
					line = CreateLine(info);
					AddLine(line);
					FireLineCreate(line);
				} else {
					line.UpdateWcInfo(info);
					line.Activate();
				}
			}
		}

		private void InactivateLine(WinClientInformation info) {
			lock(this) {
				Line line = FindByWindowsName(info.WindowsUserName);
				if (line != null) {
					line.Inactivate();
				} else {
					log.InfoFormat("InactivateLine: Line to inactivate of user {0} not foud.", info.WindowsUserName);
				}
			}
		}

		private static bool GetTerminalServerModeEnabled() {           
			RegistryKey cyterenTspKey = Registry.LocalMachine.OpenSubKey("Software\\CYTEREN\\TSP");
			if (cyterenTspKey != null) {
				byte[] value = null;
				try {
					// The value must be binary. A missing value or another type throws here, is
					// caught below and leads to false.
					value = (byte[]) cyterenTspKey.GetValue("TerminalServerMode");
					if (value.Length > 0) {
						// Only the first byte counts: 0x01 enables terminal server mode, and any
						// other first byte or an empty value disables it.
						return (value[0] == 0x01);
					}
				} catch (Exception e) {
					log.Debug("GetTerminalServerModeEnabled: Could not read TerminalServerMode from registry.", e);
				} finally {
					cyterenTspKey.Close();
				}
			}
			return false;
		}
		

		/// <summary>This clean up method is called on disposal only.</summary>
		private void CleanUp() {
			lock(this) {
				try {
					log.Debug("CleanUp: LineManager going down...");
					// no more notifications for me
					if (rsTspClient != null) {
						rsTspClient.Dispose();
						// Clearing the field keeps a second CleanUp from disposing the client
						// twice.
						rsTspClient = null;
					}
					callbackMonitor = null;
					CyterenConnector.TearDown();
					log.Debug("CleanUp: LineManager is down.");
				} catch (Exception ex) {
					// Failures are logged and swallowed, so Dispose does not throw from here.
					log.Info("CleanUp: Failure cleaning up LineManager.", ex);
				}
			}
		}

		private void Destroy() {
			CleanUp();
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				Destroy();
			}
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
