// Stand-in for Cyteren.Integration.Uci.V20 (.Client, .Server): the remoting contract of the
// PBX's UCI.NET server, with only the members the TSP and the add-in call.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyteren.Integration.Uci.V20
{
    public static class UciServerConstants
    {
        public const string IpcPortToTsp = "CYTEREN-UCI";
        public const string IpcObjectName = "UciServer";
        public const string ChannelGuidToTsp = "{6A0E6F51-5C1B-4E55-9D3B-7A1B2C3D4E01}";
        public const string ChannelGuidToClient = "{6A0E6F51-5C1B-4E55-9D3B-7A1B2C3D4E02}";
    }

    /// <summary>Keys of the property dictionary that comes with every call state.</summary>
    public enum CallProperties
    {
        ID, State, Timestamp,
        CallerName, CallerNumber, CalledName, CalledNumber,
        Caller_Name, Caller_Number, Called_Name, Called_Number
    }

    public enum CallState { Started, Dialing, Ringing, ReverseRinging, Connected, Released }

    [Serializable]
    public class UciOutOfServiceException : Exception
    {
        public UciOutOfServiceException(string message) : base(message) { }
        protected UciOutOfServiceException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace Cyteren.Integration.Uci.V20.Client
{
    public interface UciClientConnection
    {
        void Reset();
        void ReceiveServiceState(bool serviceState);
    }

    public interface UciClientCommunicationCall
    {
        void ReceiveCallState(IDictionary<string, object> callProperties);
    }
}

namespace Cyteren.Integration.Uci.V20.Server
{
    using Cyteren.Integration.Uci.V20.Client;

    public interface UciServerConnection
    {
        bool AttachClient(UciClientConnection client);
        void DetachClient(UciClientConnection client);
        bool KeepAlive(UciClientConnection client);
        bool GetServiceState();
    }

    public interface UciServerCommunicationCall
    {
        string PlaceCall(string phoneNumber, string phone, string userData);
        bool HangupCall(string callId);
        string[] GetPhones();
    }

    public interface UciServer : UciServerConnection, UciServerCommunicationCall
    {
    }
}
