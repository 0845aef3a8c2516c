/*
 * Drives the TSP in-process for tests. The constructor redirects Console.Out into the Console
 * capture and, unless told otherwise, starts a UCI server stub with "201" and "202" and then
 * starts the host. Command forwards lines to the host and records which devices are open and
 * whether "quit" was sent. Dispose uses that record to close open lines and quit, then disposes
 * the server, then the owned objects, and finally restores the console.
 */
using System;
using System.Collections.Generic;
using Cyteren.Integration.Uci.V20;
using TapiHostStub;

namespace Tests
{
    /// <summary>
    /// The TSP as TAPI drives it: a TapiHost in this process, with a UciServer stand-in as its peer
    /// (its console output captured). Dispose closes the opened lines and shuts the provider down.
    /// </summary>
    public class TapiSession : IDisposable
    {
        public readonly Capture Tapi = new Capture();
        public readonly Capture Console = new Capture();
        public readonly TapiHost Host;
        /// <summary>
        /// Server is null when the session was made without a server or after StopServer; Uci then
        /// throws a NullReferenceException.
        /// </summary>
        public UciServerStub.UciServerStub Server;
        private readonly List<string> opened = new List<string>();
        private bool shutDown;
        private readonly List<IDisposable> owned = new List<IDisposable>();

        public IDisposable OwnedOf(Type type)
        {
            // Returns the first owned object of that type, or null if there is none.
            return owned.Find(type.IsInstanceOfType);
        }

        /// <summary>Disposed after the provider's shutdown.</summary>
        public T Own<T>(T disposable) where T : IDisposable
        {
            owned.Add(disposable);
            return disposable;
        }
        private readonly System.IO.TextWriter console;

        public TapiSession(bool withServer = true, bool start = true)
        {
            TestEnvironment.Init();
            // The old writer is kept so Dispose can put it back. The redirect lets tests wait for
            // the provider's console output.
            console = System.Console.Out;
            System.Console.SetOut(Console);
            if (withServer) StartServer();
            Host = new TapiHost(Tapi);
            // With start false, the caller can set registry values and stubs first and then call
            // Host.Start itself.
            if (start) Host.Start(0);
        }

        public void StartServer(string port = UciServerConstants.IpcPortToTsp)
        {
            Server = new UciServerStub.UciServerStub(port, "201", "202");
        }

        public void StopServer()
        {
            Server.Dispose();
            Server = null;
        }

        public string Command(string line)
        {
            // Devices are tracked by their text after "open " and "close ". Remove does nothing
            // for a device that was never opened.
            if (line.StartsWith("open ")) opened.Add(line.Substring(5));
            if (line.StartsWith("close ")) opened.Remove(line.Substring(6));
            // The |= keeps shutDown true once "quit" has been sent, so Dispose does not quit a
            // second time.
            shutDown |= line == "quit";
            return Host.Command(line);
        }

        public string Uci(string line)
        {
            return Server.Command(line);
        }

        public void Dispose()
        {
            if (!shutDown)
            {
                foreach (var device in opened) Host.Command("close " + device);
                Host.Command("quit");
            }
            if (Server != null) Server.Dispose();
            // Owned objects are disposed in the order Own received them, after shutdown and after
            // the server.
            owned.ForEach(d => d.Dispose());
            System.Console.SetOut(console);
        }
    }
}
