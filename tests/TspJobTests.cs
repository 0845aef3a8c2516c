/*
 * End-to-end tests of the TSP, driven through TAPI commands on one side and UCI server stub events
 * on the other. OpenSession starts a session with a server, opens device 0 and waits until the
 * server counts one client, so each test begins with an attached line. Tests then send "ring",
 * "answer", "hangup", "dial", "service" and "reset" to the server. They wait on the TAPI capture
 * for line and call states, and on the console capture for what the server received. The first
 * call in a session gets handle 1, which "info 1", "drop 1" and "closecall 1" rely on.
 */
using System;
using System.Runtime.Remoting.Channels;
using Cyteren.Integration.Uci.V20;
using Cyteren.Tsp.Telephony;
using Xunit;

namespace Tests
{
    /// <summary>The TSP driven by the TAPI stand-in against the UCI server stand-in.</summary>
    public class TspJobTests
    {
        private static TapiSession OpenSession()
        {
            var s = new TapiSession();
            s.Command("open 0");
            // The attach happens after "open" returns, so without this wait a test could ring
            // before the server has a client.
            TestEnvironment.WaitFor(() => s.Server.ClientCount == 1, "the line to attach");
            return s;
        }

        [Fact]
        public void StartEnumeratesOneLineWithCapsAndStatus()
        {
            using (var s = OpenSession())
            {
                Assert.Equal(1u, s.Host.NumLines);
                Assert.True(s.Tapi.Has("lineGetDevCaps rc=00000000 device=0 name=\"Test Line\" permanentId=1"));
                Assert.Contains("activeCalls=0", s.Command("status 0"));
                // The call offered by the ring counts as active: the count goes from 0 to 1.
                s.Uci("ring 201");
                s.Tapi.WaitFor("state=Offering");
                Assert.Contains("activeCalls=1", s.Command("status 0"));
            }
        }

        [Fact]
        public void OpenAttachesAndReconnectsAfterServerRestart()
        {
            using (var s = OpenSession())
            {
                // The server is restarted on the same port; the line reattaches without a new
                // open, within 25 seconds rather than the default 10.
                s.StopServer();
                s.StartServer();
                TestEnvironment.WaitFor(() => s.Server.ClientCount == 1, "the reconnect tick", 25);
            }
        }

        [Fact]
        public void PlaceCallRefusesBadNumbersAndRunsThroughItsStates()
        {
            using (var s = OpenSession())
            {
                // Each bad number is refused with 80000010: empty, or containing W, @, $, ? or ;.
                foreach (var bad in new[] { "", "012W3", "01@23", "01$2", "01?2", "0123;" })
                    Assert.Contains("lineMakeCall rc=80000010", s.Command("call 0 " + bad));
                // The leading T is stripped, so the server receives "0301234"; the P in the last
                // call is stripped the same way.
                Assert.Contains("lineMakeCall rc=00000000", s.Command("call 0 T0301234"));
                s.Console.WaitFor("PlaceCall(number=0301234, phone=)");
                s.Tapi.WaitFor("state=RingBack");
                Assert.Contains("called=0301234/", s.Command("info 1"));
                s.Uci("answer 1");
                s.Tapi.WaitFor("state=Connected");
                // For a call placed through TAPI the caller stays empty, and once it is answered
                // the connected number copies the called number.
                Assert.Contains("origin=Outbound caller=/ called=0301234/ connected=0301234/", s.Command("info 1"));
                s.Uci("hangup 1");
                s.Tapi.WaitFor("state=Idle");
                Assert.True(s.Tapi.HasAfter("state=Connected", "state=Disconnected"));
                Assert.Contains("lineMakeCall rc=00000000", s.Command("call 0 P0302"));
                s.Console.WaitFor("PlaceCall(number=0302, phone=)");
            }
        }

        [Fact]
        public void RegistryValuesFormatTheNumbersTapiReads()
        {
            // The values are set before the session starts and removed after it is disposed,
            // because the usings unwind in reverse order.
            using (TestEnvironment.TspValues("UseGermanNumberFormat", new byte[] { 1 }, "RemoveNumberPrefix", "9", "PrefixReplacement", "+49"))
            using (var s = OpenSession())
            {
                s.Uci("ring 930123 Anna Berg");
                // "930123" loses the 9, gains "+49" and becomes "004930123" in German format; the
                // name follows the slash.
                s.Tapi.WaitFor("caller=004930123/Anna Berg");
            }
        }

        [Fact]
        public void InboundCallIsOfferedAnsweredAndEnded()
        {
            using (var s = OpenSession())
            {
                s.Uci("ring 0301234 Anna Berg");
                s.Tapi.WaitFor("LINE_NEWCALL htLine=1000 hdCall=1");
                s.Tapi.WaitFor("state=Offering");
                // Called is 201, the line's own number from the server stub.
                Assert.Contains("origin=Inbound caller=0301234/Anna Berg called=201/", s.Command("info 1"));
                s.Uci("answer 1");
                s.Tapi.WaitFor("state=Connected");
                s.Tapi.WaitFor("connected=0301234/Anna Berg");
                s.Uci("hangup 1");
                s.Tapi.WaitFor("state=Idle");
            }
        }

        [Fact]
        public void CallDialledAtThePhoneShowsUpAsOutbound()
        {
            using (var s = OpenSession())
            {
                s.Uci("dial 0301234");
                s.Tapi.WaitFor("state=RingBack");
                Assert.True(s.Tapi.Has("LINE_NEWCALL"));
                // A call dialled at the phone reaches TAPI as a new outbound call, with the line's
                // own number 201 as caller.
                Assert.Contains("origin=Outbound caller=201/ called=0301234/", s.Command("info 1"));
            }
        }

        [Fact]
        public void DropHangsUpOnlyCallsInTheDropRange()
        {
            using (var s = OpenSession())
            {
                s.Uci("ring 0301234");
                s.Tapi.WaitFor("state=Offering");
                Assert.Contains("lineDrop rc=00000000", s.Command("drop 1"));
                // Dropping an offering call hangs it up at the server, which reports True.
                s.Console.WaitFor("HangupCall(1) -> True");
                s.Tapi.WaitFor("state=Idle");
                // An idle call is below Offering: it is not hung up at the server again.
                Assert.Contains("lineDrop rc=00000000", s.Command("drop 1"));
                Assert.DoesNotContain("HangupCall(1) -> False", s.Console.Text);
            }
        }

        [Fact]
        public void ClosedCallHandleIsGone()
        {
            using (var s = OpenSession())
            {
                s.Uci("ring 0301234");
                s.Tapi.WaitFor("state=Offering");
                Assert.Contains("lineCloseCall rc=00000000", s.Command("closecall 1"));
                // After lineCloseCall the handle is unknown, gets the same 80000018 as any unknown
                // call, and no longer counts as active.
                Assert.Contains("lineGetCallInfo rc=80000018", s.Command("info 1"));
                Assert.Contains("activeCalls=0", s.Command("status 0"));
            }
        }

        [Fact]
        public void ServiceLossResetsCallsAndServerResetReattaches()
        {
            using (var s = OpenSession())
            {
                s.Uci("ring 0301234");
                s.Uci("answer 1");
                s.Tapi.WaitFor("state=Connected");
                // Service loss takes the connected call through Disconnected to Idle and makes the
                // line refuse calls. After "reset" the server has no clients at once, and the line
                // comes back on a later reconnect tick.
                s.Uci("service off");
                s.Tapi.WaitFor("state=Idle");
                Assert.True(s.Tapi.HasAfter("state=Connected", "state=Disconnected"));
                Assert.Contains("lineMakeCall rc=8000002C", s.Command("call 0 0301234"));
                s.Uci("service on");
                s.Uci("reset");
                Assert.Equal(0, s.Server.ClientCount);
                TestEnvironment.WaitFor(() => s.Server.ClientCount == 1, "the reconnect tick", 25);
            }
        }

        [Fact]
        public void CloseDetachesAndShutdownTearsDownTheChannel()
        {
            using (var s = OpenSession())
            {
                // "close" detaches at once: the client count is 0 right after it. Calls then get
                // 8000002B rather than the 8000002C of an inactive line.
                Assert.Contains("lineClose rc=00000000", s.Command("close 0"));
                Assert.Equal(0, s.Server.ClientCount);
                Assert.Contains("lineMakeCall rc=8000002B", s.Command("call 0 4711"));
                Assert.NotNull(ChannelServices.GetChannel(UciServerConstants.ChannelGuidToTsp));
                // The channel stays registered until "quit" and is gone after providerShutdown;
                // Dispose then skips its own quit because shutDown is set.
                Assert.Contains("providerShutdown rc=00000000", s.Command("quit"));
                Assert.Null(ChannelServices.GetChannel(UciServerConstants.ChannelGuidToTsp));
            }
        }

        [Fact]
        public void CallsFailOnALineNotActiveAndWithoutServer()
        {
            uint lines;
            IntPtr hdCall;
            // Calling the static provider directly, with no session and no server, lineMakeCall is
            // refused with 8000002C. The provider is shut down before the session starts it again.
            Assert.Equal(0, TapiProvider.providerEnumDevices(1, out lines, new IntPtr(1), null));
            Assert.Equal(unchecked((int)0x8000002C), TapiProvider.lineMakeCall(new IntPtr(1), new IntPtr(5), out hdCall, "0301234", 49));
            Assert.Equal(0, TapiProvider.providerShutdown());
            using (var s = new TapiSession(withServer: false))
            {
                // Opening the line works without a server; only placing the call fails.
                Assert.Contains("lineOpen rc=00000000", s.Command("open 0"));
                Assert.Contains("lineMakeCall rc=8000002C", s.Command("call 0 0301234"));
            }
        }
    }
}
