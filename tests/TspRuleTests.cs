/*
 * Unit tests of Line rules, using a CallManager and Line that the constructor builds fresh for
 * each test. The tests count active calls across states, check that Activate sets the device id
 * only once, and check that call states for an unknown call id are ignored until "Started" creates
 * the call. State builds a property dictionary with every CallProperties key set to "0301", then
 * replaces ID and State.
 */
using System;
using System.Collections.Generic;
using Cyteren.Integration.Uci.V20;
using Cyteren.Tsp.Telephony;
using Cyteren.TspRegistry.Contract;
using Xunit;
using CallState = Cyteren.Tsp.Telephony.CallState;

namespace Tests
{
    /// <summary>Rules of Line that the TSP's jobs rest on.</summary>
    public class TspRuleTests
    {
        private readonly CallManager manager;
        private readonly Line line;

        public TspRuleTests()
        {
            TestEnvironment.Init();
            manager = new CallManager();
            line = new Line(new IntPtr(1), new WinClientInformation("port", null, null), new object(), manager, null);
        }

        [Fact]
        public unsafe void ActiveCallsLeaveOutIdleAndHeldCalls()
        {
            // The line is opened with a zero handle and no callback, which is enough for counting
            // calls.
            line.Open(IntPtr.Zero, null);
            // There are seven calls, one per state. Only Connected, Offering and Dialing count,
            // which gives 3; after Close the count is 0.
            var states = new[] { CallState.Idle, CallState.OnHold, CallState.OnHoldPendTransfer, CallState.OnHoldPendConf,
                CallState.Connected, CallState.Offering, CallState.Dialing };
            for (int i = 0; i < states.Length; i++)
            {
                manager.CreateNewCall(i.ToString(), CallOrigin.Inbound, (HTAPICALL__*)null, line).State = states[i];
            }
            Assert.Equal(3u, line.GetNumActiveCalls());
            line.Close();
            Assert.Equal(0u, line.GetNumActiveCalls());
        }

        [Fact]
        public void DeviceIdIsSetOnlyOnce()
        {
            line.Enumerate();
            // After Enumerate, the first Activate makes the line Active. Another id is refused
            // with 80000002, the same id is refused too, and DeviceId stays 7.
            line.Activate(7);
            Assert.Equal(LineState.Active, line.State);
            var refused = Assert.Throws<TapiException>(() => line.Activate(8));
            Assert.Equal(unchecked((int)0x80000002), refused.ErrorCode);
            Assert.Throws<TapiException>(() => line.Activate(7));
            Assert.Equal(7u, line.DeviceId);
        }

        private static IDictionary<string, object> State(string id, string state)
        {
            var properties = new Dictionary<string, object>();
            // Every key gets a value, so reading any property of the message finds one.
            foreach (CallProperties key in Enum.GetValues(typeof(CallProperties))) properties[key.ToString()] = "0301";
            properties[CallProperties.ID.ToString()] = id;
            properties[CallProperties.State.ToString()] = state;
            return properties;
        }

        [Fact]
        public void AStateForAnUnknownCallIsOnlyLogged()
        {
            var events = new List<uint>();
            // The callback keeps only the message number of each event.
            line.Open(new IntPtr(3), (htLine, htCall, msg, p1, p2, p3) => events.Add(msg));
            foreach (var state in new[] { "Ringing", "ReverseRinging", "Connected", "Released" })
            {
                // States for id 77, which was never started, produce no events.
                line.ReceiveCallState(State("77", state));
            }
            Assert.Empty(events);
            // "Started" for a new id creates the call: exactly one event, number 500, and one
            // active call.
            line.ReceiveCallState(State("78", "Started"));
            Assert.Equal(new uint[] { 500 }, events);
            Assert.Equal(1u, line.GetNumActiveCalls());
        }
    }
}
