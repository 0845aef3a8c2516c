// Stand-in for the TSP registry service (terminal-server mode): serves IWinClientRegistry over IPC
// at TspConstants' address, keeps the registered WinClients in memory and tells every attached
// listener of each change. Typed commands play the WinClients' part.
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
using Cyteren.TspRegistry.Contract;

namespace TspRegServStub
{
    public class TspRegistryStub : MarshalByRefObject, IWinClientRegistry, IDisposable
    {
        private readonly List<IRegistryEventListener> listeners = new List<IRegistryEventListener>();
        private readonly Dictionary<string, WinClientInformation> clients = new Dictionary<string, WinClientInformation>();
        private readonly BlockingCollection<Action> outbox = new BlockingCollection<Action>();
        private readonly IpcChannel channel;

        public TspRegistryStub()
        {
            // TspConstants.IpcAddressForTsp is ipc://<portName>/<objectName>
            string[] address = TspConstants.IpcAddressForTsp.Substring("ipc://".Length).Split('/');
            Hashtable props = new Hashtable();
            props["name"] = address[0];
            props["portName"] = address[0];
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            channel = new IpcChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(this, address[1]);
            new Thread(() => { foreach (Action action in outbox.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
            Console.WriteLine("TspRegServ: serving {0}", TspConstants.IpcAddressForTsp);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        // Tells every attached listener on the service's own thread; a listener that cannot be
        // reached is dropped.
        private void Notify(string what, Action<IRegistryEventListener> action)
        {
            outbox.Add(() =>
            {
                IRegistryEventListener[] targets;
                lock (listeners) targets = listeners.ToArray();
                foreach (IRegistryEventListener listener in targets)
                {
                    try
                    {
                        action(listener);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("TspRegServ: listener gone ({0}), detached", ex.GetType().Name);
                        lock (listeners) listeners.Remove(listener);
                    }
                }
                Console.WriteLine("TspRegServ: {0} sent to {1} listener(s)", what, targets.Length);
            });
        }

        public bool Attach(IRegistryEventListener listener)
        {
            lock (listeners)
            {
                if (!listeners.Any(l => ReferenceEquals(l, listener))) listeners.Add(listener);
                Console.WriteLine("TspRegServ: Attach, {0} listener(s)", listeners.Count);
            }
            return true;
        }

        public void Detach(IRegistryEventListener listener)
        {
            lock (listeners)
            {
                listeners.RemoveAll(l => ReferenceEquals(l, listener));
                Console.WriteLine("TspRegServ: Detach, {0} listener(s)", listeners.Count);
            }
        }

        public bool KeepAlive(IRegistryEventListener listener)
        {
            lock (listeners) return listeners.Any(l => ReferenceEquals(l, listener));
        }

        public ICollection<WinClientInformation> GetClients()
        {
            lock (clients) return clients.Values.ToList();
        }

        public void UnregisterClient(WinClientInformation wci)
        {
            Console.WriteLine("TspRegServ: UnregisterClient({0})", wci);
            Unregister(wci.WindowsUserName);
        }

        private string Unregister(string user)
        {
            WinClientInformation wci;
            lock (clients)
            {
                if (user == null || !clients.TryGetValue(user, out wci)) return "no client " + user;
                clients.Remove(user);
            }
            Notify("ClientUnregistered(" + wci + ")", l => l.ClientUnregistered(wci));
            return "unregistered " + wci;
        }

        /// <summary>Carries out one typed command and says what it did.</summary>
        public string Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length == 0 ? "" : words[0])
            {
                case "register":
                    if (words.Length < 3) break;
                    WinClientInformation wci = new WinClientInformation(words[2], words[1], Environment.MachineName);
                    lock (clients) clients[words[1]] = wci;
                    Notify("ClientRegistered(" + wci + ")", l => l.ClientRegistered(wci));
                    return "registered " + wci;
                case "unregister":
                    return Unregister(words.Length > 1 ? words[1] : null);
                case "list":
                    return string.Join(Environment.NewLine, GetClients().Select(c => c.ToString()));
            }
            return "commands: register <user> <uciPort>, unregister <user>, list, quit";
        }

        public void Dispose()
        {
            RemotingServices.Disconnect(this);
            ChannelServices.UnregisterChannel(channel);
            channel.StopListening(null);
            outbox.CompleteAdding();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            using (TspRegistryStub service = new TspRegistryStub())
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    Console.WriteLine(service.Command(line));
                }
            }
        }
    }
}
