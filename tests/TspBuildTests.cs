/*
 * Tests TSP parts that need no UCI server. TapiException must keep its error code through
 * BinaryFormatter. Registry values must decide how caller, called and connected numbers are
 * formatted. Provider entry points must return error codes for unknown handles. The assembly
 * attribute runs all tests one after another, because they share the registry, environment
 * variables, console and static provider state of one process.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Cyteren.Tsp.Telephony;
using Cyteren.TspRegistry.Contract;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class TspBuildTests
    {
        public TspBuildTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void TapiExceptionKeepsErrorCodeThroughSerialization()
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            // 0x80000048 is above int.MaxValue, so it needs an unchecked cast to a negative int.
            formatter.Serialize(stream, new TapiException("failed", unchecked((int)0x80000048)));
            stream.Position = 0;
            var copy = (TapiException)formatter.Deserialize(stream);
            Assert.Equal(unchecked((int)0x80000048), copy.ErrorCode);
            Assert.Equal("failed", copy.Message);
        }

        /// <summary>
        /// Rows with prefix "9": "9123" loses the 9 and becomes "123", or "030123" with replacement
        /// "030", while "8123" does not start with the prefix and stays. German format turns "+"
        /// into "00", and the other format turns "00" into "+". In the sixth row, "930123" loses
        /// the 9, gains "+49" and becomes "004930123". null and "" pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData(false, "9", null, "9123", "123")]
        [InlineData(false, "9", "030", "9123", "030123")]
        [InlineData(false, "9", "030", "8123", "8123")]
        [InlineData(true, null, null, "+4930123", "004930123")]
        [InlineData(false, null, null, "004930123", "+4930123")]
        [InlineData(true, "9", "+49", "930123", "004930123")]
        [InlineData(true, "0", "+49", "0301234", "0049301234")]
        [InlineData(false, "9", null, null, null)]
        [InlineData(true, "9", null, "", "")]
        public unsafe void CallFormatsNumbersAsTheRegistrySays(bool german, string prefix, string replacement, string number, string expected)
        {
            // A null prefix or replacement deletes that value for the case; leaving the using
            // deletes all three.
            using (TestEnvironment.TspValues("UseGermanNumberFormat", new byte[] { (byte)(german ? 1 : 0) },
                "RemoveNumberPrefix", prefix, "PrefixReplacement", replacement))
            {
                var manager = new CallManager();
                // The Line is built directly, with handle 1 and a client on "port", so no provider
                // start is needed.
                var line = new Line(new IntPtr(1), new WinClientInformation("port", null, null), new object(), manager, null);
                var call = manager.CreateNewCall("1", CallOrigin.Inbound, (HTAPICALL__*)null, line);
                call.CallerNumber = number;
                call.CalledNumber = number;
                Assert.Equal(expected, call.CallerNumber);
                Assert.Equal(expected, call.CalledNumber);
                // The connected number is set on entering Connected and must be formatted like the
                // other two.
                call.SetState(CallState.Connected);
                Assert.Equal(expected, call.ConnectedNumber);
            }
        }

        [Fact]
        public void TapiProviderReturnsTheErrorCodesOfUnknownHandles()
        {
            using (new TapiSession(withServer: false))
            {
                string name;
                uint permanentId, calls;
                LINECALLINFO info;
                // Handle 99 is unknown. The line-level calls return 8000002B, and the call-level
                // ones return 80000018.
                Assert.Equal(unchecked((int)0x8000002B), TapiProvider.lineGetLineDevStatus(new IntPtr(99), out calls));
                Assert.Equal(unchecked((int)0x8000002B), TapiProvider.lineGetDevCaps(99, out name, out permanentId));
                Assert.Equal(unchecked((int)0x80000018), TapiProvider.lineDrop(new IntPtr(99)));
                Assert.Equal(unchecked((int)0x80000018), TapiProvider.lineGetCallInfo(new IntPtr(99), out info));
            }
        }
    }
}
