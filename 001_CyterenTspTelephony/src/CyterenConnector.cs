/*
 * Keeps one Line connected to a UCI.NET server over .NET Remoting IPC and relays traffic both
 * ways. SetUp registers one process-wide IPC channel and TearDown removes it; each instance builds
 * a proxy from its line's remoting port and attaches itself as a client, and its public callback
 * methods pass server notifications on to the Line. Start connects and, on success, starts a
 * 10-second timer that pings KeepAlive, reports lost connections to the Line and, outside terminal
 * server mode, reconnects. PlaceCall and HangupCall go through the proxy. Instance state is
 * guarded by locking the instance, and the static channel by locking the type.
 */
namespace Cyteren.Tsp.Telephony
{
    using log4net;
    using Cyteren.Integration.Uci.V20;
    using Cyteren.Integration.Uci.V20.Client;
    using Cyteren.Integration.Uci.V20.Server;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Security.Principal;
    using System.Threading;
    using System.Timers;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Derives from MarshalByRefObject so that passing this to the server in AttachClient,
    /// KeepAlive and DetachClient hands over a remote reference the server can call back through,
    /// rather than a copy.
    /// </summary>
    internal class CyterenConnector : MarshalByRefObject, UciClientConnection, IDisposable, UciClientCommunicationCall
    {
        /// <summary>
        /// Last known service state: set by server callbacks and cleared whenever the connection is
        /// found lost, reset or detached.
        /// </summary>
        private bool m_ServiceAvailable;
        private static readonly ILog log = LogManager.GetLogger(typeof(CyterenConnector));
        /// <summary>
        /// Shared by every connector in the process; created once by SetUp and released by
        /// TearDown, both under the type lock.
        /// </summary>
        private static IpcChannel _Channel = null;
        /// <summary>
        /// Chooses the channel name, whether Start requires a real attach, and whether the timer
        /// and call methods try to reconnect.
        /// </summary>
        private static bool _TerminalServerMode = false;
        private UciServer m_UciServer;
        private Timer m_ReconnectTimer;
        private Line m_Line;
        /// <summary>
        /// True only after the server answered AttachClient or KeepAlive with true; every failure
        /// path sets it back to false.
        /// </summary>
        private bool m_Attached;
        /// <summary>
        /// Counts consecutive failed connects so that only the first of each run of 60 is logged at
        /// Info level; see LogConnectionError.
        /// </summary>
        private int m_failedAttempts;

        private static void CreateChannel()
        {
            if (_Channel == null)
            {
                BinaryClientFormatterSinkProvider clientProvider = null;
                BinaryServerFormatterSinkProvider serverProvider = null;
                try
                {
                    log.Debug("CreateChannel: Creating ipc channel.");
                    clientProvider = new BinaryClientFormatterSinkProvider();
                    serverProvider = new BinaryServerFormatterSinkProvider();
                    // Resolves the Authenticated Users group to its account name so that the
                    // secure channel accepts only authenticated callers.
                    SecurityIdentifier identifier = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                    NTAccount account = (NTAccount) identifier.Translate(typeof(NTAccount));
                    Hashtable properties = new Hashtable();
                    // Terminal server mode and normal mode register under different channel names,
                    // taken from the shared server constants.
                    if (_TerminalServerMode)
                    {
                        properties["name"] = UciServerConstants.ChannelGuidToClient;
                    }
                    else
                    {
                        properties["name"] = UciServerConstants.ChannelGuidToTsp;
                    }
                    properties["portName"] = "CYTEREN-TSP";
                    properties["secure"] = true;
                    properties["authorizedGroup"] = account.Value;
                    // Lets only one channel own the port name, so a second process that tries to
                    // register the same name fails here and is logged.
                    properties["exclusiveAddressUse"] = true;
                    IpcChannel channel = new IpcChannel(properties, clientProvider, serverProvider);
                    // Tested on the object at run time: Mono's IpcChannel is not securable.
                    ChannelServices.RegisterChannel(channel, (object)channel is ISecurableChannel);
                    _Channel = channel;
                }
                catch (Exception exception)
                {
                    log.Error("CreateChannel: Failed to create ipc channel.", exception);
                }
            }
        }

        private static void CleanChannel()
        {
            if (_Channel != null)
            {
                IpcChannel channel = _Channel;
                // The field is cleared before unregistering, so a failure below still leaves the
                // connector able to create a fresh channel later.
                _Channel = null;
                try
                {
                    log.Debug("CleanChannel: Unregistering ipc channel.");
                    ChannelServices.UnregisterChannel(channel);
                    channel.StopListening(null);
                }
                catch (Exception exception)
                {
                    log.Warn("CleanChannel: Failed to unregister ipc channel.", exception);
                }
                // The channel is disposed only when it implements IDisposable, and this is done
                // even if unregistering threw.
                IDisposable disposable = channel as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Takes the line lock before the instance lock, so the reconnect work below and the
            // line's own handling of ConnectionLost run under both.
            Monitor.Enter(this.m_Line);
            Monitor.Enter(this);
            try
            {
                // A tick queued before Stop closed the timer finds it gone and does nothing.
                if (this.m_ReconnectTimer == null)
                {
                    return;
                }
                // Three cases: attached and KeepAlive true does nothing; attached but KeepAlive
                // false tells the line and then reconnects; not attached only reconnects. In
                // terminal server mode the reconnect step is skipped.
                bool attached = this.Attached;
                if (!(attached && this.KeepAlive()))
                {
                    if (attached)
                    {
                        this.m_Line.ConnectionLost();
                    }
                    if (!_TerminalServerMode)
                    {
                        this.Connect();
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
                Monitor.Exit(this.m_Line);
            }
        }

        /// <summary>
        /// The timer is stopped before disconnecting so that a tick cannot reattach the client
        /// right after it is detached. Any failure is logged and not rethrown, so Dispose does not
        /// throw from here.
        /// </summary>
        private void Stop()
        {
            Monitor.Enter(this);
            try
            {
                this.StopReconnectTimer();
                this.Disconnect();
                log.DebugFormat("Stop: Connector for {0} successfully stopped.", this.m_Line.Name);
            }
            catch (Exception exception)
            {
                log.Info(string.Format("Stop: Failure while stopping connector for {0}.", this.m_Line.Name), exception);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// With connectionRequired false, a proxy alone counts as connected. For example, if
        /// AttachClient returns false, connected is still true and OnConnectionEstablished runs.
        /// With true, the result follows the attach outcome. When already attached, it returns true
        /// and does nothing else.
        /// </summary>
        private bool Connect(bool connectionRequired)
        {
            Monitor.Enter(this);
            try
            {
                bool connected = this.Attached;
                if (!connected)
                {
                    if (this.CreateProxy())
                    {
                        bool attached = this.AttachClient();
                        if (!connectionRequired)
                        {
                            connected = true;
                        }
                        else
                        {
                            connected = attached;
                        }
                        // The attempt counts as established if either flag is set, so a
                        // non-required connect with a failed attach still resets the failure
                        // counter.
                        if (connected | attached)
                        {
                            this.OnConnectionEstablished();
                        }
                        else
                        {
                            this.OnConnectionFailed();
                        }
                    }
                    else
                    {
                        this.OnConnectionFailed();
                    }
                }
                return connected;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private bool Connect()
        {
            return this.Connect(true);
        }

        private void Disconnect()
        {
            Monitor.Enter(this);
            try
            {
                this.DetachClient();
                this.CleanProxy();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Asks the server whether it still knows this client. A false answer or any exception
        /// marks the connector detached and the service unavailable, and the method returns the
        /// updated Attached value instead of throwing.
        /// </summary>
        private bool KeepAlive()
        {
            bool attached;
            Monitor.Enter(this);
            try
            {
                if (this.Attached)
                {
                    this.m_Attached = this.m_UciServer.KeepAlive(this);
                    if (!this.m_Attached)
                    {
                        log.Info("KeepAlive: Connection to the UCI.NET server has been reset.");
                        this.m_ServiceAvailable = false;
                    }
                }
                attached = this.Attached;
            }
            catch (RemotingException remotingException)
            {
                this.m_Attached = false;
                this.m_ServiceAvailable = false;
                if (this.LogConnectionError)
                {
                    log.Debug(string.Format("KeepAlive: Connection to the UCI.NET server for {0} lost.", this.m_Line.Name), remotingException);
                }
                attached = this.Attached;
            }
            catch (Exception exception)
            {
                this.m_Attached = false;
                this.m_ServiceAvailable = false;
                log.Error(string.Format("KeepAlive: Failure communicating with UCI.NET server for {0}.", this.m_Line.Name), exception);
                attached = this.Attached;
            }
            finally
            {
                Monitor.Exit(this);
            }
            return attached;
        }

        private bool CreateProxy()
        {
            if (this.m_UciServer == null)
            {
                string url = null;
                try
                {
                    url = "ipc://" + this.m_Line.WcInfo.RemotingPort + "/" + UciServerConstants.IpcObjectName;
                    log.DebugFormat("CreateProxy: Creating proxy for remote object at {0}", url);
                    this.m_UciServer = (UciServer) Activator.GetObject(typeof(UciServer), url);
                    if (this.m_UciServer != null)
                    {
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    log.Warn(string.Format("Failed to create proxy for remote object at {0}", url), exception);
                }
                return false;
            }
            return true;
        }

        private void CleanProxy()
        {
            log.DebugFormat("CleanProxy: Cleaning proxy of remote object for {0}", this.m_Line.Name);
            this.m_UciServer = null;
        }

        /// <summary>
        /// Tries up to three times, waiting 2, 4 and then 8 seconds, so up to 14 seconds in all. A
        /// retry happens only when a call times out. A call that finishes in time ends the
        /// sequence, even if the server answered false.
        /// </summary>
        private bool AttachClient()
        {
            Monitor.Enter(this);
            try
            {
                if (!this.CallAsyncAttachClient(2))
                {
                    if (!this.CallAsyncAttachClient(4))
                    {
                        if (!this.CallAsyncAttachClient(8))
                        {
                            log.Error("AttachClient: Three asynchronous calls to AttachClient failed. Giving up.");
                        }
                    }
                }
            }
            catch (RemotingException remotingException)
            {
                this.m_Attached = false;
                if (this.LogConnectionError)
                {
                    log.Info(string.Format("AttachClient: Connection to the UCI.NET server for {0} lost.", this.m_Line.Name), remotingException);
                }
            }
            catch (Exception exception)
            {
                this.m_Attached = false;
                log.Warn(string.Format("AttachClient: Failed to attach client to the UCI.NET server for {0}.", this.m_Line.Name), exception);
            }
            finally
            {
                Monitor.Exit(this);
            }
            // Holds the server's answer from the last call that finished in time, or false after a
            // timeout or an exception.
            return this.m_Attached;
        }

        /// <summary>
        /// Always clears both flags, even when the remote call fails. Errors are swallowed so that
        /// Stop and the call methods can tear down a connection that is already broken.
        /// </summary>
        private void DetachClient()
        {
            Monitor.Enter(this);
            try
            {
                if (this.Attached)
                {
                    try
                    {
                        log.DebugFormat("DetachClient:  TSP   --->  UCI.NET # DetachClient() for {0}", this.m_Line.Name);
                        this.m_UciServer.DetachClient(this);
                    }
                    catch (RemotingException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                }
                this.m_Attached = false;
                this.m_ServiceAvailable = false;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Runs the blocking AttachClient call on a thread-pool thread so the caller can stop
        /// waiting after secondsToWait. The return value only says whether the call finished in
        /// time. The server's answer is written to m_Attached.
        /// </summary>
        private bool CallAsyncAttachClient(int secondsToWait)
        {
            AsyncAttachClientDelegate d = new AsyncAttachClientDelegate(this.AsyncAttachClient);
            log.Debug("CallAsyncAttachClient: Invoking AsyncAttachClient asynchronously...");
            IAsyncResult result = d.BeginInvoke(null, null);
            // The wait is given in milliseconds, so 2 seconds becomes 2000.
            if (result.AsyncWaitHandle.WaitOne(secondsToWait * 1000, false))
            {
                this.m_Attached = d.EndInvoke(result);
                return true;
            }
            log.WarnFormat("CallAsyncAttachClient: Asynchronous call did not return in {0} seconds.", secondsToWait);
            this.m_Attached = false;
            return false;
        }

        private bool AsyncAttachClient()
        {
            log.DebugFormat("AsyncAttachClient:  TSP   --->  UCI.NET # AttachClient() for {0}", this.m_Line.Name);
            return this.m_UciServer.AttachClient(this);
        }

        /// <summary>
        /// Queries the server only while attached. Any failure detaches the client, which also
        /// clears the service flag. When not attached, the flag is simply cleared.
        /// </summary>
        private void CheckServiceState()
        {
            if (this.Attached)
            {
                Monitor.Enter(this);
                try
                {
                    log.DebugFormat("CheckServiceState: Checking service state of UCI.NET server for {0}.", this.m_Line.Name);
                    this.m_ServiceAvailable = this.m_UciServer.GetServiceState();
                }
                catch (RemotingException remotingException)
                {
                    log.Info(string.Format("CheckServiceState: Connection to the UCI.NET server for {0} lost.", this.m_Line.Name), remotingException);
                    this.DetachClient();
                }
                catch (Exception exception)
                {
                    log.Info(string.Format("CheckServiceState: Failed to check service state of UCI.NET server for {0}.", this.m_Line.Name), exception);
                    this.DetachClient();
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            else
            {
                this.m_ServiceAvailable = false;
            }
        }

        private void StartReconnectTimer()
        {
            if (this.m_ReconnectTimer == null)
            {
                log.Debug("StartReconnectTimer: Activating reconnect timer.");
                // Interval in milliseconds, so keep-alive checks and reconnect attempts run every
                // 10 seconds on a thread-pool thread.
                this.m_ReconnectTimer = new Timer(10000.0);
                this.m_ReconnectTimer.Elapsed += new ElapsedEventHandler(this.OnTimerElapsed);
                this.m_ReconnectTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Sets the field to null after closing, which OnTimerElapsed checks so that a tick already
        /// in flight does nothing.
        /// </summary>
        private void StopReconnectTimer()
        {
            if (this.m_ReconnectTimer != null)
            {
                log.Debug("StopReconnectTimer: Dactivating reconnect timer.");
                this.m_ReconnectTimer.Enabled = false;
                this.m_ReconnectTimer.Close();
                this.m_ReconnectTimer = null;
            }
        }

        private void OnConnectionFailed()
        {
            if (this.LogConnectionError)
            {
                log.Info("OnConnectionFailed: Connection to the UCI.NET server is not available.");
            }
            else
            {
                log.Debug("OnConnectionFailed: Connecting to the UCI.NET server failed.");
            }
            // The counter is incremented after LogConnectionError was read. Failure 1 logs at Info
            // with the count going from 0 to 1, failures 2 to 60 log at Debug, and the 60th sets
            // it back to 0 so that failure 61 logs at Info again.
            if (++this.m_failedAttempts >= 60)
            {
                this.m_failedAttempts = 0;
            }
        }

        private void OnConnectionEstablished()
        {
            this.m_failedAttempts = 0;
            log.Debug("OnConnectionEstablished: Connection to the UCI.NET server successfully initialized.");
        }

        /// <summary>
        /// True before the first failure of a run and again every 60 failures. With 10-second timer
        /// retries, that is about once every ten minutes.
        /// </summary>
        private bool LogConnectionError
        {
            get
            {
                return this.m_failedAttempts == 0;
            }
        }

        /// <summary>
        /// Must run before any connector connects, because CreateProxy and the server callbacks
        /// need the registered channel. A failure to create the channel is logged, not thrown.
        /// </summary>
        public static void SetUp(bool terminalServerMode)
        {
            Monitor.Enter(typeof(CyterenConnector));
            try
            {
                _TerminalServerMode = terminalServerMode;
                CreateChannel();
            }
            finally
            {
                Monitor.Exit(typeof(CyterenConnector));
            }
        }

        public static void TearDown()
        {
            Monitor.Enter(typeof(CyterenConnector));
            try
            {
                CleanChannel();
            }
            finally
            {
                Monitor.Exit(typeof(CyterenConnector));
            }
        }

        /// <summary>
        /// Only stores the line. No channel, proxy or timer is created until Start.
        /// </summary>
        public CyterenConnector(Line line)
        {
            Monitor.Enter(typeof(CyterenConnector));
            try
            {
                this.m_Line = line;
                this.m_UciServer = null;
                log.DebugFormat("CyterenConnector: Created new instance for {0}", line.Name);
            }
            finally
            {
                Monitor.Exit(typeof(CyterenConnector));
            }
        }

        public bool Start()
        {
            Monitor.Enter(this);
            try
            {
                // Outside terminal server mode a proxy alone is enough to start, and the timer
                // then keeps trying to attach. In terminal server mode a real attach is required,
                // and the timer is not started without one.
                bool started = this.Connect(_TerminalServerMode);
                if (started)
                {
                    this.StartReconnectTimer();
                    log.DebugFormat("Start: Connector for {0} successfully started.", this.m_Line.Name);
                }
                else
                {
                    log.DebugFormat("Start: Could not start connector for {0}", this.m_Line.Name);
                }
                return started;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Clears local state before telling the line, so anything the line does in response
        /// already sees a detached connector.
        /// </summary>
        public virtual void Reset()
        {
            this.m_Attached = false;
            this.m_ServiceAvailable = false;
            this.m_Line.Reset();
        }

        /// <summary>
        /// The flag is stored before the line is told, so the line can read ServiceAvailable during
        /// the callback and see the new value.
        /// </summary>
        public virtual void ReceiveServiceState(bool serviceState)
        {
            this.m_ServiceAvailable = serviceState;
            this.m_Line.ReceiveServiceState(serviceState);
        }

        public virtual void ReceiveCallState(IDictionary<string, object> callProperties)
        {
            this.m_Line.ReceiveCallState(callProperties);
        }

        public bool ServiceAvailable
        {
            get
            {
                return this.m_ServiceAvailable;
            }
        }

        public bool Attached
        {
            get
            {
                return this.m_Attached;
            }
        }

        /// <summary>
        /// Outside terminal server mode it connects on demand and throws RemotingException if that
        /// fails. In terminal server mode it goes straight to the proxy. The server's return string
        /// is passed back unchanged.
        /// </summary>
        public string PlaceCall(string number, string phone)
        {
            Monitor.Enter(this);
            try
            {
                if (!_TerminalServerMode && !this.Connect())
                {
                    throw new RemotingException("Cannot place call while not connected to UCI.NET server.");
                }
                log.DebugFormat("PlaceCall: TSP   --->  UCI.NET # PlaceCall(phoneNumber={0}, phone={1}) for {2}", number, phone, this.m_Line.Name);
                return this.m_UciServer.PlaceCall(number, phone, "");
            }
            catch (UciOutOfServiceException)
            {
                // An out-of-service answer keeps the connection but marks the service unavailable
                // before rethrowing.
                this.m_ServiceAvailable = false;
                throw;
            }
            catch (RemotingException)
            {
                // A transport failure detaches, so the next call or timer tick reconnects from
                // scratch, and then rethrows.
                this.DetachClient();
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Follows the same connect, log and error rules as PlaceCall, passing the server's boolean
        /// result back unchanged.
        /// </summary>
        public bool HangupCall(string callId)
        {
            Monitor.Enter(this);
            try
            {
                if (!_TerminalServerMode && !this.Connect())
                {
                    throw new RemotingException("Cannot hang up call while not connected to UCI.NET server.");
                }
                log.DebugFormat("HangupCall: TSP   --->  UCI.NET # HangupCall(callId={0}) for {1}", callId, this.m_Line.Name);
                return this.m_UciServer.HangupCall(callId);
            }
            catch (UciOutOfServiceException)
            {
                this.m_ServiceAvailable = false;
                throw;
            }
            catch (RemotingException)
            {
                this.DetachClient();
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Only the disposing path stops the connector.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }

        /// <summary>
        /// Stops the timer and detaches from the server. The static channel stays registered until
        /// TearDown.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gives AsyncAttachClient the BeginInvoke and EndInvoke pair used by CallAsyncAttachClient
        /// for its timed wait.
        /// </summary>
        private delegate bool AsyncAttachClientDelegate();
    }
}
