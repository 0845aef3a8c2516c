// Stand-in for the PBX's UCI.NET server: serves the UCI contract over IPC, keeps its calls in
// memory and sends every call state to every attached client. Typed commands play the phone's part.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Cyteren.Integration.Uci.V20;
using Cyteren.Integration.Uci.V20.Client;
using Cyteren.Integration.Uci.V20.Server;
using UciCallState = Cyteren.Integration.Uci.V20.CallState;

namespace UciServerStub
{
    public class UciServerStub : MarshalByRefObject, UciServer, IDisposable
    {
        private class StubCall
        {
            public string Id, CallerNumber, CallerName, CalledNumber, CalledName;
        }

        private readonly List<UciClientConnection> clients = new List<UciClientConnection>();
        private readonly Dictionary<string, StubCall> calls = new Dictionary<string, StubCall>();
        private readonly BlockingCollection<Action> outbox = new BlockingCollection<Action>();
        private readonly string[] phones;
        private IpcChannel channel;
        private bool service = true;
        private int lastCallId;

        public UciServerStub(string portName, params string[] phones)
        {
            this.phones = phones;
            Hashtable props = new Hashtable();
            props["name"] = portName;
            props["portName"] = portName;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            channel = new IpcChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(this, UciServerConstants.IpcObjectName);
            new Thread(Deliver) { IsBackground = true, Name = "UciServer " + portName }.Start();
            Console.WriteLine("UciServer: serving ipc://{0}/{1}, phones: {2}", portName, UciServerConstants.IpcObjectName, string.Join(" ", phones));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public int ClientCount
        {
            get { lock (clients) return clients.Count; }
        }

        private void Deliver()
        {
            foreach (Action action in outbox.GetConsumingEnumerable())
            {
                action();
            }
        }

        // Runs action for every attached client on the server's own thread; a client that
        // cannot be reached is dropped.
        private void Broadcast(string what, Action<UciClientConnection> action)
        {
            outbox.Add(() =>
            {
                UciClientConnection[] targets;
                lock (clients) targets = clients.ToArray();
                foreach (UciClientConnection client in targets)
                {
                    try
                    {
                        action(client);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("UciServer: client gone ({0}), detached", ex.GetType().Name);
                        lock (clients) clients.Remove(client);
                    }
                }
                Console.WriteLine("UciServer: sent {0} to {1} client(s)", what, targets.Length);
            });
        }

        private void SendState(StubCall call, UciCallState state)
        {
            Dictionary<string, object> props = new Dictionary<string, object>();
            props[CallProperties.ID.ToString()] = call.Id;
            props[CallProperties.State.ToString()] = state.ToString();
            props[CallProperties.Timestamp.ToString()] = DateTime.Now;
            props[CallProperties.CallerName.ToString()] = props[CallProperties.Caller_Name.ToString()] = call.CallerName;
            props[CallProperties.CallerNumber.ToString()] = props[CallProperties.Caller_Number.ToString()] = call.CallerNumber;
            props[CallProperties.CalledName.ToString()] = props[CallProperties.Called_Name.ToString()] = call.CalledName;
            props[CallProperties.CalledNumber.ToString()] = props[CallProperties.Called_Number.ToString()] = call.CalledNumber;
            Broadcast(string.Format("call {0} {1} ({2} -> {3})", call.Id, state, call.CallerNumber, call.CalledNumber),
                client => ((UciClientCommunicationCall)client).ReceiveCallState(props));
        }

        private StubCall NewCall(string callerNumber, string callerName, string calledNumber)
        {
            lock (calls)
            {
                StubCall call = new StubCall { Id = (++lastCallId).ToString(), CallerNumber = callerNumber, CallerName = callerName, CalledNumber = calledNumber };
                calls[call.Id] = call;
                return call;
            }
        }

        private StubCall Find(string id)
        {
            lock (calls)
            {
                StubCall call;
                calls.TryGetValue(id, out call);
                return call;
            }
        }

        private void CheckService()
        {
            if (!service)
            {
                throw new UciOutOfServiceException("The UCI service is out of service.");
            }
        }

        public bool AttachClient(UciClientConnection client)
        {
            lock (clients)
            {
                if (!clients.Any(c => ReferenceEquals(c, client)))
                {
                    clients.Add(client);
                }
                Console.WriteLine("UciServer: AttachClient, {0} client(s)", clients.Count);
            }
            return true;
        }

        public void DetachClient(UciClientConnection client)
        {
            lock (clients)
            {
                clients.RemoveAll(c => ReferenceEquals(c, client));
                Console.WriteLine("UciServer: DetachClient, {0} client(s)", clients.Count);
            }
        }

        public bool KeepAlive(UciClientConnection client)
        {
            lock (clients) return clients.Any(c => ReferenceEquals(c, client));
        }

        public bool GetServiceState()
        {
            return service;
        }

        public string PlaceCall(string phoneNumber, string phone, string userData)
        {
            CheckService();
            StubCall call = NewCall(phone, null, phoneNumber);
            Console.WriteLine("UciServer: PlaceCall(number={0}, phone={1}) -> call {2}", phoneNumber, phone, call.Id);
            SendState(call, UciCallState.Dialing);
            SendState(call, UciCallState.ReverseRinging);
            return call.Id;
        }

        public bool HangupCall(string callId)
        {
            CheckService();
            StubCall call = Find(callId);
            Console.WriteLine("UciServer: HangupCall({0}) -> {1}", callId, call != null);
            if (call == null)
            {
                return false;
            }
            Release(call);
            return true;
        }

        public string[] GetPhones()
        {
            return phones;
        }

        private void Release(StubCall call)
        {
            lock (calls) calls.Remove(call.Id);
            SendState(call, UciCallState.Released);
        }

        /// <summary>Carries out one typed command and says what it did.</summary>
        public string Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }
            string arg = words.Length > 1 ? words[1] : null;
            StubCall call;
            switch (words[0])
            {
                case "ring":
                    call = NewCall(arg, words.Length > 2 ? string.Join(" ", words.Skip(2)) : null, phones.FirstOrDefault());
                    SendState(call, UciCallState.Started);
                    SendState(call, UciCallState.Ringing);
                    return "call " + call.Id + " rings";
                case "dial":
                    call = NewCall(phones.FirstOrDefault(), null, arg);
                    SendState(call, UciCallState.Dialing);
                    SendState(call, UciCallState.ReverseRinging);
                    return "call " + call.Id + " dialled";
                case "answer":
                    call = arg == null ? null : Find(arg);
                    if (call == null) return "no call " + arg;
                    SendState(call, UciCallState.Connected);
                    return "call " + call.Id + " connected";
                case "hangup":
                    call = arg == null ? null : Find(arg);
                    if (call == null) return "no call " + arg;
                    Release(call);
                    return "call " + call.Id + " released";
                case "service":
                    service = arg == "on";
                    bool state = service;
                    Broadcast("service state " + state, client => client.ReceiveServiceState(state));
                    return "service " + (state ? "on" : "off");
                case "reset":
                    UciClientConnection[] targets;
                    lock (clients)
                    {
                        targets = clients.ToArray();
                        clients.Clear();
                    }
                    outbox.Add(() =>
                    {
                        foreach (UciClientConnection client in targets)
                        {
                            try { client.Reset(); } catch (Exception) { }
                        }
                    });
                    return "reset, " + targets.Length + " client(s) forgotten";
                default:
                    return "commands: ring <number> [name], dial <number>, answer <id>, hangup <id>, service on|off, reset, quit";
            }
        }

        public void Dispose()
        {
            RemotingServices.Disconnect(this);
            ChannelServices.UnregisterChannel(channel);
            channel.StopListening(null);
            outbox.CompleteAdding();
        }
    }
}
