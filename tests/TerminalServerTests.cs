/*
 * Tests terminal server mode, where each client registered at the TSP registry stub gets its own
 * line. StartWith sets TerminalServerMode and registers each "name port" pair before it starts the
 * host. Lines are named from the prefix, the separator and the client name. The tests cover a
 * client registered late, a client registered again on a new server, an unregistered client, and a
 * client whose server does not exist.
 */
using System;
using TspRegServStub;
using Xunit;
using UciServer = UciServerStub.UciServerStub;

namespace Tests
{
    /// <summary>One line per WinClient of the TSP registry service, each with its own UCI server.</summary>
    public class TerminalServerTests
    {
        private static TapiSession StartWith(params string[] registrations)
        {
            var s = new TapiSession(withServer: false, start: false);
            // The registry stub is owned before the value cleanup, so at Dispose the stub goes
            // first and TerminalServerMode is removed after it.
            var values = TestEnvironment.TspValues("TerminalServerMode", new byte[] { 1 });
            var registry = s.Own(new TspRegistryStub());
            s.Own(values);
            foreach (var registration in registrations) registry.Command("register " + registration);
            // The host starts only after all registrations, so the start sees them; this is why
            // the session is made with start false.
            s.Host.Start(0);
            return s;
        }

        private static TspRegistryStub Registry(TapiSession s)
        {
            return (TspRegistryStub)s.OwnedOf(typeof(TspRegistryStub));
        }

        [Fact]
        public void StartMakesALinePerClientAndALateClientGetsANewDevice()
        {
            using (var s = StartWith("alice UCI-A"))
            {
                // Bob's server exists before his registration, so his new line can attach once it
                // is opened.
                var bob = s.Own(new UciServer("UCI-B", "302"));
                // One registration at start gives exactly one line, device 0, named "Test
                // Line/alice" from the values TestEnvironment writes.
                Assert.Equal(1u, s.Host.NumLines);
                Assert.True(s.Tapi.Has("device=0 name=\"Test Line/alice\""));
                Registry(s).Command("register bob UCI-B");
                // A registration after the start goes through providerCreateLineDevice and gets
                // the next device id, 1.
                s.Tapi.WaitFor("providerCreateLineDevice rc=00000000 device=1");
                Assert.True(s.Tapi.Has("device=1 name=\"Test Line/bob\""));
                s.Command("open 1");
                TestEnvironment.WaitFor(() => bob.ClientCount == 1, "bob's line to attach");
                Assert.Contains("rc=00000000", s.Command("call 1 0301"));
                s.Console.WaitFor("PlaceCall(number=0301, phone=)");
            }
        }

        [Fact]
        public void RegisteredAgainTheLineMovesToTheNewServerAndUnregisteredItGoesInactive()
        {
            using (var s = StartWith("bob UCI-B"))
            {
                var first = new UciServer("UCI-B", "302");
                s.Command("open 0");
                TestEnvironment.WaitFor(() => first.ClientCount == 1, "bob's line to attach");
                // first is not owned, so it is disposed here by hand, before the second server is
                // created.
                first.Dispose();
                // One object URI per process: the new port's server comes after the old one went.
                var second = s.Own(new UciServer("UCI-C", "303"));
                // Registering bob again with port UCI-C moves his open line to the second server;
                // the wait sees it attach there.
                Registry(s).Command("register bob UCI-C");
                TestEnvironment.WaitFor(() => second.ClientCount == 1, "bob's line to move");
                second.Command("ring 0301");
                s.Tapi.WaitFor("state=Offering");
                Registry(s).Command("unregister bob");
                s.Tapi.WaitFor("state=Idle");
                // After unregistering, the line refuses calls with 8000002C, the same code a line
                // gets when it has no server.
                Assert.Contains("lineMakeCall rc=8000002C", s.Command("call 0 0301"));
                TestEnvironment.WaitFor(() => second.ClientCount == 0, "bob's line to detach");
            }
        }

        [Fact]
        public void ALineWhoseServerIsGoneIsRemovedAtTheRegistry()
        {
            using (var s = StartWith("carol UCI-GONE"))
            {
                // No server listens on UCI-GONE. After the open, the TSP unregisters carol, the
                // registry lists nothing, and calls are refused.
                s.Command("open 0");
                s.Console.WaitFor("UnregisterClient(carol@UCI-GONE)");
                Assert.Equal("", Registry(s).Command("list"));
                Assert.Contains("lineMakeCall rc=8000002C", s.Command("call 0 0301"));
            }
        }
    }
}
