using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Cyteren.Tsp.Telephony;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class TspBuildTests
    {
        [Fact]
        public void TapiExceptionKeepsErrorCodeThroughSerialization()
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, new TapiException("failed", unchecked((int)0x80000048)));
            stream.Position = 0;
            var copy = (TapiException)formatter.Deserialize(stream);
            Assert.Equal(unchecked((int)0x80000048), copy.ErrorCode);
            Assert.Equal("failed", copy.Message);
        }
    }
}
