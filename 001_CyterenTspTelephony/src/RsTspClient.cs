using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Timers;
using log4net;
using Cyteren.TspRegistry.Contract;

namespace Cyteren.Tsp.Telephony
{
	/// <summary>
	/// Client for the TSP registry service running within the release server.
	/// </summary>
	class RsTspClient : IDisposable
	{
		/// <summary>The logging interface.</summary>
		private static ILog log = LogManager.GetLogger(typeof(RsTspClient));

		/// <summary>IPC channel used to communicate with the TSP registry service.</summary>
		private IpcChannel _channel = null;

		/// <summary>TSP remote object used as the proxy to the TSP registry service.</summary>
		private IWinClientRegistry _server = null;

		/// <summary>Timer for reconnecting to the TSP registry service when the connection dies.</summary>
		private Timer _reconnectTimer = null;

		/// <summary>Client object used to get call backs from the TSP registry service.</summary>
		private IRegistryEventListener _client = null;

		/// <summary>Flag indicating whether the client is attached to the TSP registry service.</summary>
		private bool _attached = false;

		/// <summary>
		/// Number of failed attempts to connect to the TSP regristry service
		/// within the current timer tick.
		/// </summary>
		private int _failedAttempts = 0;

		/// <summary>
		/// Called at timer ticks to check the health of the connection and to
		/// reconnect if neccessary.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="args">Event object.</param>
		private void OnReconnectTimer(object sender, ElapsedEventArgs args)
		{
			// Every public operation, the timer tick and the constructor take the same lock on
			// this instance, so a reconnect never overlaps a GetClients or RemoveClient call. The
			// lock is re-entrant, so the nested locks in Connect, KeepAlive and AttachClient do
			// not deadlock.
			lock (this)
			{
				try
				{
					// The ping runs only when the local state says the client is connected. A
					// false ping clears _attached, so Connect then re-creates only what is
					// missing.
					if (!Connected || !KeepAlive())
					{
						Connect();
					}
				}
				catch (Exception e)
				{
					// Errors are swallowed so that one bad tick does not stop the timer from
					// trying again a minute later.
					log.Error("OnReconnectTimer: Error while checking TSP registry service connection.", e);
				}
			}
		}

		/// <summary>
		/// Connect to the TSP registry service.
		/// </summary>
		private void Connect()
		{
			lock (this)
			{
				try
				{
					// Start 'from scratch'.
					log.Debug("Connect: Connecting to the TSP registry service...");

					// Create IPC channel if necessary.
					// Create proxy for remote object if neccessary.
					// Attach client if not already attached.
					if (CreateChannel() && CreateProxy())
					{
						// Channel and proxy creation return true when they already exist, so a
						// reconnect after a failed ping only re-attaches the client.
						AttachClient();
					}
					else
					{
						// A partial setup is torn down, so the next tick starts over from an empty
						// channel and proxy.
						Disconnect();
					}

					// Check state of connection.
					if (Connected)
					{
						OnConnectionEstablished();
					}
					else
					{
						OnConnectionFailed();
					}
				}
				catch (Exception e)
				{
					log.Error("Connect: Failed to connect to TSP registry service.", e);
					// Disconnect runs before OnConnectionFailed, so the failure counter never sees
					// a half-built connection as connected.
					Disconnect();
					OnConnectionFailed();
				}
			}
		}

		/// <summary>
		/// Disconnect from the TSP registry service.
		/// </summary>
		private void Disconnect()
		{
			lock (this)
			{
				try
				{
					log.Debug("Disconnect: Disconnecting from TSP registry service...");
					DetachClient();
					CleanProxy();
					CleanChannel();
				}
				catch (Exception e)
				{
					log.Error("Disconnect: Failed to disconnect from TSP registry service.", e);
				}
			}
		}

		/// <summary>
		/// Delegate for making a synchronous call to AttachClient.
		/// </summary>
		/// <returns>
		/// True if the client is successfully attached to the TSP
		/// registry service. False otherwise.
		/// </returns>
		private delegate bool AsyncAttachClientDelegate();

		/// <summary>
		/// Send KeepAlive messages to the server to check if the connection is still
		/// operational.
		/// </summary>
		/// <returns>True if connection is still operational, false otherwise.</returns>
		private bool KeepAlive()
		{
			lock (this)
			{
				try
				{
					if (Connected)
					{
						// The service answers false when it no longer knows this listener, for
						// example after a restart. That is treated as a lost attachment, not as an
						// error.
						_attached = _server.KeepAlive(_client);
						if (!_attached)
						{
							log.Info("KeepAlive: Connection to TSP registry service has been reset.");
						}
					}
					else
					{
						log.Warn("KeepAlive: Called while not connected.");
						_attached = false;
					}

					return _attached;
				}
				catch (RemotingException e)
				{
					// The log level depends on the failure counter, so a long outage logs only
					// once per 60 failed attempts and not on every tick.
					if (_failedAttempts == 0)
					{
						log.Debug("KeepAlive: TSP registry service is no longer available.", e);
					}

					_attached = false;
				}
				catch (System.Exception e)
				{
					log.Error("KeepAlive: Failure communicating with the TSP registry service.", e);
					_attached = false;
				}
			}

			return false;
		}

		/// <summary>
		/// Create a proxy for the remote object, if one does not already exist.
		/// </summary>
		/// <returns>True if a proxy was successfully created, false otherwise.</returns>
		private bool CreateProxy()
		{
			{
				if (_server != null)
				{
					return true;
				}

				try
				{
					log.DebugFormat("CreateProxy: Creating proxy for remote object at {0}", TspConstants.IpcAddressForTsp);
					// Activator.GetObject only builds a transparent proxy and sends no message. A
					// missing service therefore shows up only at the first remote call, not here.
					_server = (IWinClientRegistry)Activator.GetObject(typeof(IWinClientRegistry), TspConstants.IpcAddressForTsp);
					if (_server != null)
					{
						return true;
					}
				}
				catch (System.Exception e)
				{
					log.Error(string.Format("Failed to create proxy for remote object at {0}", TspConstants.IpcAddressForTsp), e);
				}

				return false;
			}
		}

		/// <summary>
		/// Clean the proxy to the remote object.
		/// </summary>
		private void CleanProxy()
		{
			{
				if (_server != null)
				{
					log.Debug("CleanProxy: Cleaning proxy for remote object of TSP registry service");
					_server = null;
				}
			}
		}

		/// <summary>
		/// Create the IPC channel to the TSP registry service, if one does not already exist.
		/// </summary>
		/// <returns>True if a channel was sucessfully created, false otherwise.</returns>
		private bool CreateChannel()
		{
			BinaryClientFormatterSinkProvider clientProvider = null;
			BinaryServerFormatterSinkProvider serverProvider = null;
			SecurityIdentifier sid = null;
			NTAccount ntUser = null;
			IDictionary props = null;

			{
				if (_channel != null)
				{
					return true;
				}

				// Channel does not exist, try to create it.
				try
				{
					log.Debug("CreateChannel: Creating ipc channel to TSP registry service");

					clientProvider = new BinaryClientFormatterSinkProvider();
					serverProvider = new BinaryServerFormatterSinkProvider();
					// The Low filter level limits which types the server sink will deserialize
					// from incoming callback messages.
					serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

					// The authorized group is taken from the well-known Authenticated Users SID
					// and translated to its account name. This avoids hard-coding a group name
					// that differs between language versions of Windows.
					sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
					ntUser = (NTAccount)sid.Translate(typeof(NTAccount));

					props = new Hashtable();
					// The fixed channel name lets a later registration after CleanChannel reuse
					// the name. RegisterChannel throws if a channel with the same name is still
					// registered.
					props["name"] = TspConstants.ChannelGuidToTsp;
					props["portName"] = TspConstants.IpcPortForTsp;
					props["authorizedGroup"] = ntUser.Value;
					props["secure"] = true;
					// Exclusive use keeps another process from listening on the same pipe name.
					props["exclusiveAddressUse"] = true;

					_channel = new IpcChannel(props, clientProvider, serverProvider);
					// Tested on the object at run time: Mono's IpcChannel is not securable.
					ChannelServices.RegisterChannel(_channel, (object)_channel is ISecurableChannel);
					return true;
				}
				catch (System.Exception e)
				{
					log.Error("CreateChannel: Failed to create ipc channel to TSP registry service", e);
				}

				// The field is reset in case the channel was built but registration threw, so a
				// failed channel is never treated as existing.
				_channel = null;
				return false;
			}
		}

		/// <summary>
		/// Clean the IPC channel to the TSP registry service.
		/// </summary>
		private void CleanChannel()
		{
			{
				try
				{
					if (_channel != null)
					{
						log.Debug("CleanChannel: Unregistering ipc channel to TSP registry service");
						ChannelServices.UnregisterChannel(_channel);
						// Unregistering alone does not close the pipe, so the listener is stopped
						// explicitly.
						_channel.StopListening(null);
					}
				}
				catch (System.Exception e)
				{
					log.Error("CleanChannel: Failed to unregister channel to TSP registry service", e);
				}

				// The channel is dropped even if unregistering threw, so the next Connect always
				// builds a fresh one.
				if (_channel != null)
				{
					IDisposable disposable = _channel as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
					_channel = null;
				}
			}
		}

		/// <summary>
		/// Attached client to the TSP registry service if not already attached.
		/// </summary>
		private void AttachClient()
		{
			lock (this)
			{
				try
				{
					if (!_attached)
					{
						if (_server != null)
						{
							// The waits grow from 2 to 4 to 8 seconds, so one attach attempt can
							// block the caller, and the lock, for up to 14 seconds.
							if (!CallAsyncAttachClient(2))
							{
								if (!CallAsyncAttachClient(4))
								{
									if (!CallAsyncAttachClient(8))
									{
										log.Error("AttachClient: Three asynchronous calls to AttachClient failed. Giving up.");
									}
								}
							}
						}
						else
						{
							log.Warn("AttachClient: Called with no server proxy available.");
						}
					}
				}
				catch (RemotingException e)
				{
					_attached = false;

					if (_failedAttempts == 0)
					{
						// Do not print this error message for every retry.
						log.Debug("AttachClient: TSP registry service is no longer available.", e);
					}
				}
				catch (System.Exception e)
				{
					_attached = false;
					log.Error("AttachClient: Failed to attach client to TSP registry service", e);
				}
			}
		}

		/// <summary>
		/// Detached client from the TSP registry service.
		/// </summary>
		private void DetachClient()
		{
			lock (this)
			{
				try
				{
					// The flag is cleared before the remote call, so the instance counts as not
					// connected even if Detach throws.
					_attached = false;
					if (_server != null)
					{
						log.Debug("DetachClient: TSP   --->  TspRegServ # Detach()");
						// A dropped connection here is expected during reconnects, and the next
						// timer tick handles it.
						_server.Detach(_client);
					}
				}
				catch (RemotingException)
				{
					// Connection to WinRS got lost while trying to detach.
					// Do not do anything, try again in next timer.
				}
				catch (System.Exception e)
				{
					log.Error("DetachClient: Failed to detach client from TSP registry service", e);
				}
			}
		}

		/// <summary>
		/// Invoke the AsyncAttachClient method in a different thread. This allows
		/// us to wait for a maximum amount of time without waiting for the .Net remoting
		/// infracstructure. This is neccessary to protect against blocking over a network.
		/// </summary>
		/// <param name="secondsToWait">Timeout for the synchronous call.</param>
		/// <returns>True if the client is sucessfully attached to the TSP registry service.</returns>
		private bool CallAsyncAttachClient(int secondsToWait)
		{
			AsyncAttachClientDelegate delegateObject = new AsyncAttachClientDelegate(AsyncAttachClient);
			log.Debug("CallAsyncAttachClient: Invoking AsyncAttachClient asynchronously...");
			IAsyncResult ar = delegateObject.BeginInvoke(null, null);

			// The false argument means the wait does not leave the synchronization context first.
			if (ar.AsyncWaitHandle.WaitOne(secondsToWait * 1000, false))
			{
				// A completed call whose result is false still returns true. The retry loop only
				// reacts to timeouts, not to a refused attach.
				_attached = delegateObject.EndInvoke(ar);
				return true;
			}

			// No reply from WinRS. Maybe service has crashed.
			log.WarnFormat("CallAsyncAttachClient: Asynchronous call did not return in {0} seconds.", secondsToWait);
			// The thread pool call is abandoned and keeps running. EndInvoke is never called for
			// it, and a late success does not set _attached.
			_attached = false;
			return false;
		}

		/// <summary>
		/// Attach client to remote object. This method will block indefinitely if no
		/// service is running. Use with CallAsyncAttachClient.
		/// </summary>
		/// <returns>True if success.</returns>
		private bool AsyncAttachClient()
		{
			log.Debug("AttachClient: TSP   --->  TspRegServ # Attach()");
			return _server.Attach(_client);
		}

		/// <summary>
		/// Called when a connetion attempt to the TSP registry service failed.
		/// </summary>
		private void OnConnectionFailed()
		{
			if (_failedAttempts == 0)
			{
				log.Error("OnConnectionFailed: Connection to the TSP registry service is not available.");
			}
			else
			{
				log.Debug("OnConnectionFailed: Connecting to the TSP registry service failed.");
			}

			_failedAttempts++;
			// The counter wraps at 60. With one attempt per minute, a lasting outage is logged as
			// an error about once an hour and at debug level in between.
			if (_failedAttempts >= 60)
			{
				_failedAttempts = 0;
			}
		}

		/// <summary>
		/// Called when a connection to the TSP registry service was established.
		/// </summary>
		private void OnConnectionEstablished()
		{
			_failedAttempts = 0;
			log.Info("OnConnectionEstablished: Connection to the TSP registry service successfully initialized.");
		}

		/// <summary>
		/// Returns true when the connection to the TSP registry service is
		/// established, false otherwise.
		/// </summary>
		private bool Connected
		{
			get { return (_channel != null && _server != null && _attached); }
		}

		/// <summary>Returns true if an error has to be logged.</summary>
		private bool LogConnectionError
		{
			get { return (_failedAttempts == 0); }
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="client">Client object used to receive callbacks from the registry server.</param>
		public RsTspClient(IRegistryEventListener client)
		{
			log.Debug("RsTspClient: RsTspClient initializing...");

			_client = client;

			// Do not worry if connection fails, timer will try again...
			Connect();

			// The timer period is 60000 ms, one minute. It starts only after the first synchronous
			// Connect, so construction blocks until that attempt ends.
			_reconnectTimer = new Timer(60000);
			_reconnectTimer.Elapsed += new ElapsedEventHandler(OnReconnectTimer);
			_reconnectTimer.Enabled = true;

			log.Debug("RsTspClient: RsTspClient initialized.");
		}

		/// <summary>
		/// Clean RsTspClient.
		/// </summary>
		private void ShutDown()
		{
			log.Debug("RsTspClient: RsTspClient going down...");

			// The timer is stopped before disconnecting so that a tick cannot reconnect during
			// teardown. A tick already waiting on the lock can still run after Disconnect.
			_reconnectTimer.Enabled = false;
			_reconnectTimer.Close();
			_reconnectTimer = null;

			Disconnect();

			log.Debug("RsTspClient: RsTspClient is down.");
		}

		/// <summary>
		/// Remove the TSP client from the TSP registry service.
		/// </summary>
		/// <param name="wci">Parameter object to specify clients.</param>
		public void RemoveClient(WinClientInformation wci)
		{
			lock (this)
			{
				try
				{
					if (Connected)
					{
						log.DebugFormat("RemoveClient: TSP   --->  TspRegServ # UnregisterClient(wcInfo={0})", wci);
						_server.UnregisterClient(wci);
						// Returns only on success. A failure falls through and detaches, so the
						// next tick rebuilds the connection.
						return;
					}
					else
					{
						log.Debug("RemoveClient: Called while not connected.");
					}
				}
				catch (RemotingException re)
				{
					if (_failedAttempts == 0)
					{
						// Do not print this error message for every retry.
						log.Warn("RemoveClient: TSP registry service is no longer available.", re);
					}
					// Detaching clears _attached, so Connected becomes false and the timer
					// reconnects at the next tick.
					DetachClient();
				}
				catch (System.Exception e)
				{
					log.Error("RemoveClient: Failure calling TSP registry service.", e);
					DetachClient();
				}
			}
		}

		/// <summary>
		/// Get a list of TSP clients.
		/// </summary>
		/// <returns>List of TSP clients that are currently connected to the TSP registry service. Null if failed.</returns>
		public ICollection<WinClientInformation> GetClients()
		{
			lock (this)
			{
				try
				{
					if (Connected)
					{
						log.Debug("GetClients: TSP   --->  TspRegServ # GetClients()");
						// Null is returned both while disconnected and on any failure. Callers
						// cannot tell these cases apart from the result.
						return _server.GetClients();
					}
					else
					{
						log.Debug("GetClients: Called while not connected.");
					}
				}
				catch (RemotingException re)
				{
					if (_failedAttempts == 0)
					{
						// Do not print this error message for every retry.
						log.Warn("GetClients: TSP registry service is no longer available.", re);
					}
					DetachClient();
				}
				catch (System.Exception e)
				{
					log.Error("GetClients: Failure calling TSP registry service.", e);
					DetachClient();
				}
			}
			return null;
		}

		/// <summary>
		/// Releases all resources of this RsTspClient.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ShutDown();
			}
		}

		/// <summary>
		/// Releases all resources of this RsTspClient.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
