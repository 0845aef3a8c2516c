/*
 * Represents one TAPI line for a WinClient user and connects TAPI requests (MakeCall, DropCall,
 * Close) with UCI callbacks (ReceiveCallState, Reset, ReceiveServiceState) that drive per-call
 * state on Call objects kept in a dictionary keyed by call id. Most methods lock on the Line
 * instance itself. Because Monitor is reentrant, helpers such as TryConnect, TryDisconnect and the
 * indexer can be called while a caller already holds that lock. A line starts in Creating with no
 * device id. Activate(uint) sets the id once and activates, and a CyterenConnector is started only
 * when the line is also open. Inactivate and Close tear the connector down, and
 * CommunicationFailure acts only in the terminal server mode chosen through SetUp.
 */
using log4net;
using Microsoft.Win32;
using Cyteren.Integration.Uci.V20;
using Cyteren.Integration.Uci.V20.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using UciCallState = Cyteren.Integration.Uci.V20.CallState;

namespace Cyteren.Tsp.Telephony
{
    partial class Line : MarshalByRefObject, UciClientCommunicationCall, UciClientConnection, IDisposable
    {
        #region Fields

        /// <summary>
        /// Shared by all lines and written by SetUp under the type lock. CommunicationFailure reads
        /// it to decide whether a failure inactivates the line and removes its client.
        /// </summary>
        private static bool _TerminalServerMode;

        private LineState m_State;
        private IntPtr m_Handle;
        private unsafe HTAPILINE__ * m_TapiHandle;
        /// <summary>
        /// UInt32.MaxValue means no device id has been assigned yet. Activate(uint) accepts an id
        /// only while this still holds that value, and Activate() refuses to activate without a
        /// real id.
        /// </summary>
        private uint m_DeviceId;
        /// <summary>
        /// Gates most work: TryConnect needs it true, and while it is false the indexer, AddCall,
        /// RemoveCall and GetNumActiveCalls ignore the dictionary and FireEvent sends nothing.
        /// Close sets it false.
        /// </summary>
        private bool m_Open;
        private string m_Name;
        /// <summary>
        /// Lock object passed in by the creator. FireEvent holds it around the native event
        /// callback, so callbacks are serialized with any other code that takes the same object.
        /// </summary>
        private object m_CallbackMonitor;
        /// <summary>
        /// Set in the constructor: the unsigned hash of the Windows user name, or 1 when there is
        /// no user name.
        /// </summary>
        private uint m_PermanentId;
        private Cyteren.TspRegistry.Contract.WinClientInformation m_WcInfo;

        private CyterenConnector m_CyterenConnector;
        private CallManager m_CallManager;
        private RsTspClient m_RsTspClient;
        /// <summary>
        /// Calls keyed by the id received from UCI or returned by PlaceCall, guarded by the lock on
        /// this. ReleaseResources sets it to null.
        /// </summary>
        private IDictionary<string, Call> m_Calls;

        /// <summary>
        /// Both cached values stay null until first read, and null means the registry has not been
        /// consulted yet.
        /// </summary>
        private static string s_LineNamePrefix;  // from registry  
        private static string s_LineNameSeparator; // from registry   

        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(Line));

        #endregion

        #region Private Methods

        /// <summary>
        /// Try to create a connection to the corresponding PBX if the line is activated
        /// </summary>
        private void TryConnect()
        {
            // Re-entered from Activate while the caller already holds this lock, which is allowed
            // because Monitor is reentrant.
            Monitor.Enter(this);
            try
            {
                // A connection needs both the open flag and the Active state. In any other
                // combination the call does nothing.
                if ((m_Open) && (m_State == LineState.Active))
                {
                    // The connector is created once and reused. Only TryDisconnect or
                    // ReleaseResources null it, which forces a fresh one on the next connect.
                    if (m_CyterenConnector == null)
                    {
                        m_CyterenConnector = new CyterenConnector(this);
                    }
                    // When Start fails, CommunicationFailure may inactivate the line. Inactivate
                    // then runs TryDisconnect inside this same lock, which disposes the connector
                    // that just failed.
                    if (!m_CyterenConnector.Start())
                    {
                        CommunicationFailure();
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Destroy the connection to the PBX if the line is no longer activated
        /// </summary>
        private void TryDisconnect()
        {
            Monitor.Enter(this);
            try
            {
                // Mirror of the TryConnect condition: the connector is disposed as soon as either
                // the open flag or the Active state is lost.
                if ((!m_Open) || (m_State != LineState.Active))
                {
                    if (m_CyterenConnector != null)
                    {
                        m_CyterenConnector.Dispose();
                        m_CyterenConnector = null;
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        // Update the call properties for a specific call
        private void SetCallProperties(string callId, IDictionary<string, object> callProperties)
        {
            // The indexer returns null when the line is closed or the id is unknown. An update for
            // a call already removed is then only logged and dropped.
            Call call = this[callId];
            if (call != null)
            {
                call.SetProperties(callProperties);
            }
            else
            {
                log.DebugFormat("SetCallProperties: Could not find call with id {0}, probably allredy closed by TAPI.", callId);
            }
        }

        // Update the call state for a specific call
        private void SetCallState(string callId, CallState state)
        {
            // Same lookup rule as SetCallProperties: unknown ids and closed lines only produce a
            // debug log entry.
            Call call = this[callId];
            if (call != null)
            {
                call.SetState(state);
            }
            else
            {
                log.DebugFormat("SetCallState: Could not find call with id {0}, probably allredy closed by TAPI.", callId);
            }
        }

        /// <summary>
        /// Runs on its own thread and blocks on the lock on this. If the caller (Inactivate or
        /// ReceiveServiceState) still holds the lock, the task waits until it is released.
        /// </summary>
        private void ResetCallsTask()
        {
            Monitor.Enter(this);
            try
            {
                if (m_Open)
                {
                    log.DebugFormat("ResetCallsTask: Resetting {0} calls.", m_Calls.Count);
                    foreach (Call call in m_Calls.Values)
                    {
                        // Each non-idle call goes through Disconnected and then Idle, the same two
                        // steps a UCI Released signal triggers in ReceiveCallState.
                        if (call.State != CallState.Idle)
                        {
                            call.SetState(CallState.Disconnected);
                            call.SetState(CallState.Idle);
                        }
                    }
                }

                // The dictionary is cleared whether or not the line is open. When the line is
                // closed, the calls are discarded without any state transitions.
                m_Calls.Clear();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private void ResetCalls()
        {
            try 
            {
                // The caller returns at once while the reset runs on the new thread. A failure to
                // create or start the thread is only logged, and the calls then stay as they are.
                ThreadStart resetCalls = new ThreadStart(ResetCallsTask);
                Thread thread = new Thread(resetCalls);
                thread.Start();
            }
            catch (Exception ex)
            {
                log.Warn("ResetCalls: Could not reset calls.", ex);
            }
        }

        private void CommunicationFailure()
        {
            // Outside terminal server mode a communication failure changes nothing. In that mode
            // the line is inactivated, which disconnects and resets calls, and its WinClient entry
            // is removed through the registry client.
            if (_TerminalServerMode)
            {
                Inactivate();
                if (m_RsTspClient != null)
                {
                    m_RsTspClient.RemoveClient(m_WcInfo);
                }
            }
        }

        // Get the call with a certain call ID
        [System.Runtime.CompilerServices.IndexerName("Calls")]
        private Call this[string callId]
        {
            get
            {
                Call call = null;

                Monitor.Enter(this);
                try
                {
                    // TryGetValue leaves call null on a miss, so both a closed line and an unknown
                    // id give null.
                    if (m_Open)
                    {
                        m_Calls.TryGetValue(callId, out call);
                    }

                    return call;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Validates a TAPI dialable string and strips one leading tone or pulse marker;
        /// countryCode is only logged. Examples: "T0123" gives "0123", "P5" gives "5", and "0123"
        /// is returned unchanged. An empty string, "12;" or "1W2" throws LINEERR_INVALADDRESS.
        /// </summary>
        private static string ParseTelNumber(uint countryCode, string number)
        {
            string modifiedNumber = null;
            string strippedNumber = null;
            char[] unsupportedCharacters = null;

            try
            {
                log.DebugFormat("ParseTelNumber: (countyCode={0}, number={1})", countryCode, number);
              
                modifiedNumber = "";
                strippedNumber = number;
                if (string.IsNullOrEmpty(number))
                {
                    // Empty number - dialtone state not supported
                    throw new TapiException("Dialtone state not supported", NativeConstants.LINEERR_INVALADDRESS);
                }
                else
                {
                    // Not empty number
                    unsupportedCharacters = new char[] { 'W', '@', '$', '?' };

                    // IndexOfAny is case-sensitive, so only the uppercase W is rejected and a
                    // lowercase w passes through.
                    if (number.IndexOfAny(unsupportedCharacters) != -1)
                    {
                        // Invalid characters in number - wait for next stage (not supported)
                        throw new TapiException("Invalid characters in number", NativeConstants.LINEERR_INVALADDRESS);
                    }
                    else if (number.EndsWith(";", StringComparison.Ordinal))
                    {
                        // Partial number - not supported
                        throw new TapiException("Dialing of partial numbers is not supported", NativeConstants.LINEERR_INVALADDRESS);
                    }
                    else
                    {
                        // Only the first character is removed, so "TP1" becomes "P1".
                        if ((number.StartsWith("T", StringComparison.Ordinal)) || (number.StartsWith("P", StringComparison.Ordinal)))
                        {
                            // Tone or pulse mode.
                            strippedNumber = number.Remove(0, 1);
                        }
                        // modifiedNumber starts as the empty string, so the result is exactly
                        // strippedNumber.
                        modifiedNumber = string.Format("{0}{1}", modifiedNumber, strippedNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure leaves here as a TapiException; the LINEERR_INVALADDRESS ones thrown
                // above keep their code, any other gets LINEERR_OPERATIONFAILED. The original
                // exception is kept as the inner exception.
                log.Info("ParseTelNumber: Could not parse destination number.", ex);
                throw new TapiException("Could not parse destination number.", ex is TapiException ? ((TapiException)ex).ErrorCode : NativeConstants.LINEERR_OPERATIONFAILED, ex);
            }

            return modifiedNumber;
        }

        private static string GetLineNamePrefix()
        {
            RegistryKey regKey;

            // Lazily cached. The default is stored before the registry is read, so a missing key
            // or value keeps "CYTEREN Line".
            if (s_LineNamePrefix == null)
            {
                s_LineNamePrefix = "CYTEREN Line";

                regKey = Registry.LocalMachine.OpenSubKey("Software\\CYTEREN\\TSP");
                if (regKey != null)
                {
                    try
                    {
                        // GetValue returns the default when the value is absent. A non-string
                        // value makes the cast throw; the exception is caught before the
                        // assignment, so the default survives.
                        s_LineNamePrefix = (string)regKey.GetValue("LineNamePrefix", s_LineNamePrefix);
                    }
                    catch (Exception win32ex)
                    {
                        log.Debug("GetLineNamePrefix: Could not read LineNamePrefix from registry.", win32ex);
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }

            return s_LineNamePrefix;
        }

        private static string GetLineNameSeparator()
        {
            RegistryKey regKey;

            if (s_LineNameSeparator == null)
            {
                // Same caching and fallback as GetLineNamePrefix, with a single space as the
                // default.
                s_LineNameSeparator = " ";

                regKey = Registry.LocalMachine.OpenSubKey("Software\\CYTEREN\\TSP");
                if (regKey != null)
                {
                    try
                    {
                        s_LineNameSeparator = (string)regKey.GetValue("LineNameSeparator",
                                                                      s_LineNameSeparator);
                    }
                    catch (Exception win32ex)
                    {
                        log.Debug("GetLineNameSeparator: Could not read LineNameSeparator from registry.", win32ex);
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }

            return s_LineNameSeparator;
        }

        #endregion

        #region Callbacks

        public static void SetUp(bool terminalServerMode)
        {
            // Locks on the type object because the flag is static and shared by all lines.
            Monitor.Enter(typeof(Line));
            try
            {
                Line._TerminalServerMode = terminalServerMode;
            }
            finally
            {
                Monitor.Exit(typeof(Line));
            }
        }

        // Constructor called by TapiProvider
        public unsafe Line(IntPtr lineHandle, Cyteren.TspRegistry.Contract.WinClientInformation wcInfo, object callbackMonitor, CallManager callManager, RsTspClient rsTspClient)
        {
            this.m_EventProc = null;
            this.m_TapiHandle = null;

            this.m_WcInfo = wcInfo;
            this.m_CallbackMonitor = callbackMonitor;
            this.m_State = LineState.Creating;
            this.m_Handle = lineHandle;
            // Starts with the no-device-id marker, so the line cannot become Active until
            // Activate(uint) supplies an id.
            this.m_DeviceId = UInt32.MaxValue;
            if (wcInfo.WindowsUserName != null)
            {
                // For example, with the default prefix and separator and a user name "user1", the
                // name becomes "CYTEREN Line user1".
                this.m_Name = GetLineNamePrefix() + GetLineNameSeparator() + wcInfo.WindowsUserName;
                // In an unchecked context the cast to uint keeps the bits, so a hash of -2 becomes
                // 4294967294.
                this.m_PermanentId = (uint)wcInfo.WindowsUserName.GetHashCode();
            } 
            else 
            {
                // Without a user name, every such line gets the bare prefix as its name and 1 as
                // its permanent id.
                this.m_Name = GetLineNamePrefix();
                this.m_PermanentId = 1;
            }
            this.m_CallManager = callManager;
            this.m_Calls = new Dictionary<string, Call>();
            this.m_RsTspClient = rsTspClient;

            log.DebugFormat("Line: Created {0} with lineHandle=0x{1:X8}", m_Name, lineHandle);
        }

        private void ReleaseResources()
        {
            // Drops the call dictionary and call manager references and disposes the connector.
            // Unlike the other members, it does this without taking the lock on this.
            this.m_Calls = null;
            this.m_CallManager = null;

            if (m_CyterenConnector != null)
            {
                m_CyterenConnector.Dispose();
                m_CyterenConnector = null;
            }
        }

        public void UpdateWcInfo(Cyteren.TspRegistry.Contract.WinClientInformation wcInfo)
        {
            Monitor.Enter(this);
            try
            {
                // Allow only update if windows user name is same
                if (!wcInfo.WindowsUserName.Equals(m_WcInfo.WindowsUserName))
                {
                    log.WarnFormat("UpdateWcInfo: Cannot update {0} for WinClient with different WindowsUserName {1}.", Name, wcInfo.WindowsUserName);
                }
                else if (!m_WcInfo.Equals(wcInfo))
                {
                    // The line is inactivated before the information is replaced: the connector is
                    // disposed and the calls are reset. It stays inactive until Activate is called
                    // again.
                    Inactivate();
                    m_WcInfo = wcInfo;
                    log.DebugFormat("UpdateWcInfo: Updated {0} for WinClient {1}", Name, wcInfo);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public unsafe void Close()
        {
            Monitor.Enter(this);
            try
            {
                log.DebugFormat("Close: TAPI  --->  TSP # LineClose() for {0}", Name);

                // Clearing the flag first makes the TryDisconnect condition true, so the connector
                // is disposed whatever the line state.
                m_Open = false;
                m_EventProc = null;
                TryDisconnect();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public unsafe void FireEvent(HTAPICALL__* tapiCallHandle, uint msg, ulong param1, ulong param2, ulong param3)
        {
            // The open flag is read without the lock on this; only the callback monitor is held
            // while the native event procedure runs.
            if (m_Open)
            {
                Monitor.Enter(this.m_CallbackMonitor);
                try
                {
                    TapiNative.LineEventProc(m_EventProc, m_TapiHandle, tapiCallHandle, msg, param1, param2, param3);
                    log.Debug("FireEvent: Returned from LineEvent");
                }
                finally
                {
                    Monitor.Exit(this.m_CallbackMonitor);
                }
            }
        }

        // NOTE: This is not sent by TAPI!
        public void Enumerate()
        {
            // Sets the state without taking the lock. A later Activate() moves the line from
            // Enumerated to Active.
            m_State = LineState.Enumerated;
        }

        public void Activate(uint deviceId)
        {
            Monitor.Enter(this);
            try
            {
                uint currentDeviceId = m_DeviceId;

                // The id can be set only once. A second call throws LINEERR_BADDEVICEID even when
                // it passes the same id again.
                if (currentDeviceId == UInt32.MaxValue)
                {
                    log.DebugFormat("Activate: Setting device id of {0} to {1}", this.Name, deviceId);
                    m_DeviceId = deviceId;
                    Activate();
                }
                else
                {
                    throw new TapiException(string.Format("Cannot change device id allready set from {0} to {1} in {2}.", currentDeviceId, deviceId, this.Name), NativeConstants.LINEERR_BADDEVICEID);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void Activate()
        {
            Monitor.Enter(this);
            try
            {
                // Already Active is a no-op. Creating, Enumerated or Inactive with a valid id
                // becomes Active, and TryConnect then connects only if the line is open.
                if (m_State != LineState.Active)
                {
                    if (m_DeviceId != UInt32.MaxValue)
                    {
                        log.DebugFormat("Activate: Activating {0}", this.Name);
                        m_State = LineState.Active;
                        TryConnect();
                    }
                    else
                    {
                        log.WarnFormat("Activate: Cannot activate {0} without valid device id.", this.Name);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void Inactivate()
        {
            Monitor.Enter(this);
            try
            {
                // Only an Active line is inactivated. In any other state the connector and calls
                // are left alone.
                if (m_State == LineState.Active)
                {
                    log.DebugFormat("Inactivate: Inactivating {0}", this.Name);
                    m_State = LineState.Inactive;
                    TryDisconnect();
                    ResetCalls();
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void ConnectionLost()
        {
            // Treated the same as a UCI Reset: it has effect only in terminal server mode.
            CommunicationFailure();
        }

        #endregion

        #region Properties

        // The current line state (Active or Inactive)
        public LineState State
        {
            get { return m_State; }
        }

        // The WCSP line handle
        public IntPtr Handle
        {
            get { return m_Handle; }
        }

        // The TAPI line device ID of the line
        public uint DeviceId
        {
            get { return m_DeviceId; }
        }

        // The name of the line
        public string Name
        {
            get { return this.m_Name; }
        }

        // The permanent line ID unique to the WinClient
        public uint PermanentId
        {
            get { return this.m_PermanentId; }
        }

        // The corresponding WinClient information
        public Cyteren.TspRegistry.Contract.WinClientInformation WcInfo
        {
            get { return m_WcInfo; }
        }

        /// <summary>
        /// Null until TryConnect creates a connector, and again after TryDisconnect or
        /// ReleaseResources.
        /// </summary>
        public CyterenConnector Connection
        {
            get { return m_CyterenConnector; }
        }

        #endregion

        #region Internal Methods

        // Callback by Call, called as soon as the call has hung up
        public void RemoveCall(Call call)
        {
            Monitor.Enter(this);
            try
            {
                if (m_Open)
                {
                    // While the line is closed, removal is skipped and the dictionary is not
                    // touched.
                    m_Calls.Remove(call.Id);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        // Callback by CallManager, called as soon as the call has been created
        public void AddCall(Call call)
        {
            Monitor.Enter(this);
            try
            {
                if (m_Open)
                {
                    // Dictionary.Add throws ArgumentException for an id already present. While the
                    // line is closed, the call is not recorded at all.
                    m_Calls.Add(call.Id, call);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #endregion

        #region UCI Callback Implementation

        public virtual void Reset()
        {
            log.DebugFormat("Reset: TSP   <---  UCI.NET # Reset() for {0}", this.Name);

            // A UCI reset is handled as a communication failure, so only terminal server mode
            // reacts to it.
            CommunicationFailure();
        }

        public virtual void ReceiveServiceState(bool serviceState)
        {
            log.DebugFormat("ReceiveServiceState: TSP   <---  UCI.NET # ReceiveServiceState(serviceState={0}) for {1}", serviceState, this.Name);

            // Only a false service state triggers a call reset. The line state and connector are
            // not changed, and true is ignored.
            if (!serviceState)
            {
                ResetCalls();
            }
        }

        public virtual void ReceiveCallState(IDictionary<string, object> callProperties)
        {
            string callId = null;
            string callState = null;
            Call call = null;

            Monitor.Enter(this);
            try
            {
                // Get standard properties first
                callId = (string)callProperties[Enum.GetName(typeof(CallProperties), CallProperties.ID)];
                callState = (string)callProperties[Enum.GetName(typeof(CallProperties), CallProperties.State)];

                // Timestamp is converted with ToString rather than cast, so it may carry a
                // non-string value; the name and number properties must be strings or null.
                string timestamp = callProperties[Enum.GetName(
                    typeof(CallProperties), CallProperties.Timestamp)].ToString();
                string callerName = (string)callProperties[Enum.GetName(
                    typeof(CallProperties), CallProperties.CallerName)];
                string callerNumber = (string)callProperties[Enum.GetName(
                    typeof(CallProperties), CallProperties.CallerNumber)];
                string calledName = (string)callProperties[Enum.GetName(
                    typeof(CallProperties), CallProperties.CalledName)];
                string calledNumber = (string)callProperties[Enum.GetName(
                    typeof(CallProperties), CallProperties.CalledNumber)];

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ReceiveCallState: TSP   <---  UCI.NET # ReceiveCallState(id={0}, " +
                                    "state={1}, timestamp=={2}, callerName={3}, callerNumber={4}, " +
                                    "calledName={5}, calledNumber={6}) for {7}", callId, callState,
                                    timestamp, callerName, callerNumber, calledName, calledNumber, 
                                    Name);
                }

                // Signals are ignored only while the line is Inactive; in Creating, Enumerated and
                // Active they are processed.
                if (State != LineState.Inactive)
                {
                    // States are matched by exact, case-sensitive name. Started becomes a new
                    // inbound call, Dialing becomes Proceeding, Ringing becomes Offering,
                    // ReverseRinging becomes RingBack, Connected stays Connected, and Released
                    // becomes Disconnected then Idle.
                    if (Enum.GetName(typeof(UciCallState), UciCallState.Started) == callState)
                    {
                        // Started creates a call without looking up the id first. For an existing
                        // outbound call, Dialing is the branch that reuses it.
                        call = m_CallManager.CreateNewCall(callId, CallOrigin.Inbound, this);
                        call.State = Telephony.CallState.Proceeding;
                        call.SetProperties(callProperties);
                    }
                    else if (Enum.GetName(typeof(UciCallState), UciCallState.Dialing) == callState)
                    {
                        // A Dialing signal for an unknown id comes from a call placed on the UCI
                        // side rather than through MakeCall, so an outbound call is created here.
                        call = this[callId];
                        if (call == null)
                        {
                            // esstablishing a new call from UCI client
                            call = m_CallManager.CreateNewCall(callId, CallOrigin.Outbound, this);
                        }

                        call.SetProperties(callProperties);
                        call.SetState(Telephony.CallState.Proceeding);
                    }
                    else if (Enum.GetName(typeof(UciCallState), UciCallState.Ringing) == callState)
                    {
                        SetCallProperties(callId, callProperties);
                        SetCallState(callId, Telephony.CallState.Offering);
                    }
                    else if (Enum.GetName(typeof(UciCallState), UciCallState.ReverseRinging) == callState)
                    {
                        SetCallProperties(callId, callProperties);

                        SetCallState(callId, Telephony.CallState.RingBack);
                    }
                    else if (Enum.GetName(typeof(UciCallState), UciCallState.Connected) == callState)
                    {
                        SetCallProperties(callId, callProperties);

                        SetCallState(callId, Telephony.CallState.Connected);
                    }
                    else if (Enum.GetName(typeof(UciCallState), UciCallState.Released) == callState)
                    {
                        // Released updates only the state; the properties sent with it are not
                        // applied.
                        SetCallState(callId, Telephony.CallState.Disconnected);
                        SetCallState(callId, Telephony.CallState.Idle);
                    }
                    else
                    {
                        // Invalid new call state (this should never happen!?)
                        log.WarnFormat("ReceiveCallState: Received illegal new call state: {0}", callState);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("ReceiveCallState: Error during signal processing.", ex);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        #endregion

        #region TAPI Callback Implementation

        // Callback by Tapi Service Provider
        public unsafe void MakeCall(HTAPICALL__* tapiHandle, uint countryCode, string number, ref IntPtr callHandle)
        {
            string callId = null;
            Call call = null;

            Monitor.Enter(this);
            try
            {
                log.DebugFormat("MakeCall: TAPI  ---> TSP # LineMakeCall(number={0}) for {1}", number, Name);
                
                // Calls can be placed only on an Active line. Otherwise the request fails with
                // LINEERR_INVALLINESTATE.
                if (State != LineState.Active)
                {
                    throw new TapiException(string.Format("{0} is in an invalid state: {1}", Name,
                                                          Enum.GetName(typeof(LineState), State)),
                                                          NativeConstants.LINEERR_INVALLINESTATE);
                }

                // Parse errors surface to TAPI as the TapiException built in ParseTelNumber.
                string modifiedNumber = ParseTelNumber(countryCode, number);

                try
                {
                    // Try to make call...
                    callId = m_CyterenConnector.PlaceCall(modifiedNumber, "");
                }
                catch (UciOutOfServiceException)
                {
                    string msg = string.Format("{0} failed to place call", Name);
                    log.Info("MakeCall: "+msg+" due to UciOutOfServiceException");
                    // An out-of-service PBX fails the request without touching the line. A
                    // RemotingException below also runs CommunicationFailure, which in terminal
                    // server mode inactivates the line.
                    throw new TapiException(msg, NativeConstants.LINEERR_INVALLINESTATE);
                }
                catch (System.Runtime.Remoting.RemotingException rex)
                {
                    string msg = string.Format("{0} failed to place call", Name);
                    log.Info("MakeCall: "+msg+" due to RemotingException: "+rex.Message);
                    CommunicationFailure();
                    throw new TapiException(msg, NativeConstants.LINEERR_INVALLINESTATE, rex);
                }                    

                // An empty id means the PBX did not accept the call, and TAPI receives
                // LINEERR_OPERATIONFAILED.
                if (callId.Length > 0)
                {
                    // Call was successfully establishend by PBX

                    // Create the call instance
                    call = m_CallManager.CreateNewCall(callId, CallOrigin.Outbound, tapiHandle, this);

                    // Set the state again to update the event message
                    call.SetState(Telephony.CallState.Proceeding);

                    // Return the tapi call handle back to tapi
                    callHandle = call.Handle;
                }
                else
                {
                    // Call was not successfully establishend by PBX
                    string error = string.Format("{0} tried to place call without success.", Name);
                    log.Info("MakeCall: "+error);
                    throw new TapiException(error, NativeConstants.LINEERR_OPERATIONFAILED);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void DropCall(Call call)
        {
            bool triggerCommunicationFailure = false;

            Monitor.Enter(this);
            try
            {           
                log.DebugFormat("DropCall: Call found, {0} dropping call...", Name);
                // Compares the numeric enum values. A hangup is sent only for states declared from
                // Offering up to but not including Transferring, and only while the line is
                // Active.
                if (((int)call.State >= (int)(CallState.Offering)) &&
                    ((int)call.State < (int)(CallState.Transferring)) 
                    && (State == LineState.Active))
                {
                    try
                    {
                        // Try to drop the call...
                        if (!m_CyterenConnector.HangupCall(call.Id))
                        {
                            log.InfoFormat("DropCall: {0} tried to drop call without success.", Name);
                        }
                    }
                    catch (UciOutOfServiceException)
                    {
                        log.Info(String.Format("DropCall: {0} failed to drop call due to UciOutOfServiceException", Name));
                    }
                    catch (System.Runtime.Remoting.RemotingException rex)
                    {
                        log.Info(String.Format("DropCall: {0} failed to drop call due to RemotingException: {1}", Name, rex.Message));
                        CommunicationFailure();
                        triggerCommunicationFailure = true;
                    }
                }
                else
                {
                    log.Debug("Call cannot be dropped due to current call/line state.");
                }

                // After a RemotingException the call keeps its state here. In every other case it
                // is forced to Idle, even when the hangup failed or was not attempted.
                if (!triggerCommunicationFailure)
                {
                    // Set to idle anyway!!!
                    if (call.State != CallState.Idle)
                    {
                        call.SetState(CallState.Idle);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public uint GetNumActiveCalls()
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_Open)
                {
                    uint numCalls = 0;

                    foreach (Call call in m_Calls.Values)
                    {
                        // Held calls and idle calls are not counted. For example, calls in
                        // Connected, OnHold, Idle and Offering give 2, and a closed line gives 0.
                        if ((call.State != CallState.Idle) &&
                            (call.State != CallState.OnHold) &&
                            (call.State != CallState.OnHoldPendTransfer) &&
                            (call.State != CallState.OnHoldPendConf))
                        {
                            numCalls++;
                        }
                    }
                    return numCalls;
                }
                else
                {
                    return 0;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #endregion


        public void Dispose()
        {
            this.Dispose(true);
            // Resources are released once here, and the finalizer is suppressed so the runtime
            // does not run one for this object.
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases anything; with disposing false the method does
            // nothing.
            if (disposing)
            {
                this.ReleaseResources();
            }
        }
    }
}
