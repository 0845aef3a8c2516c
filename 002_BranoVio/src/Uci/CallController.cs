/*
 * Connects to the UCI.NET server over .NET Remoting IPC, places calls through it, and turns the
 * call states the server pushes back into three events. Attach registers one IPC channel per
 * process, gets a proxy to the server object on the TSP's port, and hands this object to
 * AttachClient so the server can call ReceiveCallState and ReceiveServiceState on it. Every
 * outgoing request goes through Call, which reattaches while the controller is marked detached and
 * marks it detached on a RemotingException. ReceiveCallState keeps one RedialEntry per call id
 * from the call's first state until Released, and raises the events after leaving its lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using Cyteren.Integration.Uci.V20;
using Cyteren.Integration.Uci.V20.Client;
using Cyteren.Integration.Uci.V20.Server;
using NLog;
using BranoVio.Model;
using BranoVio.Model.Enums;
using UciCallState = Cyteren.Integration.Uci.V20.CallState;

namespace Cyteren.Ms.Outlook.Uci
{
    /// <summary>
    /// A client of the UCI.NET server that the TSP uses outside terminal-server mode. It places
    /// calls from PhoneId and tells its owner of the calls the server reports.
    /// </summary>
    public class CallController : MarshalByRefObject, UciClientConnection, UciClientCommunicationCall
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every CallController in the process shares the one channel: registering a
        /// second channel with the same name would make ChannelServices throw.
        /// </summary>
        private static IpcChannel _channel;
        /// <summary>
        /// Maps a call id to its log entry. An entry is added on Started, or on Dialing for an
        /// unknown id, and removed on Released. It is only touched under lock(_calls).
        /// </summary>
        private readonly Dictionary<string, RedialEntry> _calls = new Dictionary<string, RedialEntry>();
        private UciServer _server;
        /// <summary>
        /// Set only by Attach; Reset or a RemotingException clears it, so the next Call attaches
        /// again.
        /// </summary>
        private bool _attached;

        /// <summary>An inbound call starts: call id, caller number, caller name.</summary>
        public event Action<string, string, string> InboundCallStarted;

        /// <summary>A call is answered: call id.</summary>
        public event Action<string> CallAnswered;

        /// <summary>A call ended: call id and its call log entry.</summary>
        public event Action<string, RedialEntry> CallEnded;

        public CallController()
        {
            // A failed attach is logged inside Attach, not thrown, so construction succeeds
            // without a server and the first Call retries.
            Attach();
        }

        /// <summary>The phone calls are placed from.</summary>
        public string PhoneId { get; set; }

        public override object InitializeLifetimeService()
        {
            // A null lifetime service gives this object an unlimited remoting lease, so the
            // server's reference to it does not expire between callbacks.
            return null;
        }

        private bool Attach()
        {
            lock (this)
            {
                try
                {
                    if (_channel == null)
                    {
                        var props = new Hashtable();
                        props["name"] = "BranoVio";
                        // The process id keeps the IPC port names of two running processes apart.
                        props["portName"] = "BranoVio-" + Process.GetCurrentProcess().Id;
                        // The Full filter level lets incoming callbacks carry object references
                        // and arbitrary serializable types, which the default Low level rejects.
                        var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
                        var channel = new IpcChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider);
                        ChannelServices.RegisterChannel(channel, false);
                        _channel = channel;
                    }
                    // GetObject only builds a proxy without contacting the server, so an
                    // unreachable server first shows up as an exception from AttachClient.
                    _server = (UciServer)Activator.GetObject(typeof(UciServer),
                        "ipc://" + UciServerConstants.IpcPortToTsp + "/" + UciServerConstants.IpcObjectName);
                    _attached = _server.AttachClient(this);
                }
                catch (Exception e)
                {
                    logger.WarnException("Cannot attach to the UCI.NET server", e);
                    _attached = false;
                }
                return _attached;
            }
        }

        /// <summary>
        /// Attach's result is not checked, so the call runs on whatever proxy _server holds. A
        /// RemotingException clears _attached before it propagates to the caller.
        /// </summary>
        private T Call<T>(Func<UciServer, T> call)
        {
            if (!_attached)
            {
                Attach();
            }
            try
            {
                return call(_server);
            }
            catch (RemotingException)
            {
                _attached = false;
                throw;
            }
        }

        public IEnumerable<string> GetAllPhones()
        {
            return Call(server => server.GetPhones());
        }

        public string PlaceCall(string number)
        {
            logger.Info("PlaceCall {0} from phone {1}", number, PhoneId);
            return Call(server => server.PlaceCall(number, PhoneId, ""));
        }

        public void Reset()
        {
            _attached = false;
        }

        public void ReceiveServiceState(bool serviceState)
        {
            logger.Info("UCI.NET service state: {0}", serviceState);
        }

        public void ReceiveCallState(IDictionary<string, object> callProperties)
        {
            // Keys are the CallProperties names as strings. A missing key throws
            // KeyNotFoundException, and a value that is not a string reads as null.
            Func<CallProperties, string> read = key => callProperties[key.ToString()] as string;
            var id = read(CallProperties.ID);
            var state = read(CallProperties.State);
            RedialEntry call;
            lock (_calls)
            {
                _calls.TryGetValue(id, out call);
                if (state == UciCallState.Started.ToString())
                {
                    // Started always creates a fresh inbound entry, replacing any earlier one with
                    // the same id. It begins as missed and is upgraded on Connected.
                    call = _calls[id] = new RedialEntry { Number = read(CallProperties.CallerNumber), Name = read(CallProperties.CallerName), Time = DateTime.Now, State = RedialEntryState.InboundMissed };
                }
                else if (state == UciCallState.Dialing.ToString() && call == null)
                {
                    call = _calls[id] = new RedialEntry { Number = read(CallProperties.CalledNumber), Name = read(CallProperties.CalledName), Time = DateTime.Now, State = RedialEntryState.OutboundMissed };
                }
                else if (state == UciCallState.Connected.ToString() && call != null)
                {
                    // For example, InboundMissed becomes InboundOk; any other state becomes
                    // OutboundOk.
                    call.State = call.State == RedialEntryState.InboundMissed ? RedialEntryState.InboundOk : RedialEntryState.OutboundOk;
                }
                else if (state == UciCallState.Released.ToString())
                {
                    // The entry leaves the dictionary, but the local variable still holds it, so
                    // CallEnded below receives it.
                    _calls.Remove(id);
                }
            }
            if (call == null)
            {
                // States for ids never seen (Connected or Released without a Started or Dialing)
                // and other states with no entry raise nothing.
                return;
            }
            // The events run on the thread that delivered the server's callback; outbound Dialing
            // raises no event.
            if (state == UciCallState.Started.ToString() && InboundCallStarted != null)
            {
                InboundCallStarted(id, call.Number, call.Name);
            }
            else if (state == UciCallState.Connected.ToString() && CallAnswered != null)
            {
                CallAnswered(id);
            }
            else if (state == UciCallState.Released.ToString() && CallEnded != null)
            {
                CallEnded(id, call);
            }
        }
    }
}
