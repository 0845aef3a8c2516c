using System;
using log4net;
using Cyteren.Integration.Uci.V20;
using System.Collections.Generic;

namespace Cyteren.Tsp.Telephony
{
	/// <summary>
	/// Call represents a telephone call. Such a call will be offered to the
	/// structures that are interested in handling it (e.g. TAPI service providers).
	/// This implementation supports both inbound and outbound calls.
	/// </summary>
	internal unsafe partial class Call
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Call));

		private CallOrigin m_Origin;
		CallState m_State;
		IntPtr m_Handle;
		uint m_InfoChanged = 0;
		HTAPICALL__* m_TapiHandle;

		// caching the current config, because a call shouldn't change it's formatting mode
		// and since also the prefix removal/replacement config shouldn't change in the middle
		// of a call.
		private bool m_UseGermanNumberFormat;
		private string m_RemoveNumberPrefix;
		private string m_PrefixReplacement;

		Line m_Line;
		string m_CallerNumber;
		string m_CallerName;
		string m_CalledNumber;
		string m_CalledName;
		string m_ConnectedNumber;
		string m_ConnectedName;
		string m_SrcPhone;
		string m_Id;

		// format incoming/outgoing numbers
		private string i18nNumber(string number)
		{
			// A null number is returned as is; an empty one passes every step unchanged because
			// none of the prefix checks match.
			if (number == null) return number;
			// The prefix is only stripped when one is configured and the number starts with it,
			// and the replacement is only added after a strip. For example, with prefix "9" and no
			// replacement, "9123" becomes "123".
			if (!String.IsNullOrEmpty(m_RemoveNumberPrefix) && number.StartsWith(m_RemoveNumberPrefix))
			{
				number = number.Substring(m_RemoveNumberPrefix.Length);
				if (!String.IsNullOrEmpty(m_PrefixReplacement))
					number = m_PrefixReplacement + number;
			}
			// The two format rules exclude each other and run after the prefix step, so a
			// replacement gets the same treatment. German format turns "+4930" into "004930";
			// otherwise "004930" becomes "+4930".
			if (m_UseGermanNumberFormat && number.StartsWith("+"))
				number = "00" + number.Substring(1);
			if (!m_UseGermanNumberFormat && number.StartsWith("00"))
				number = "+" + number.Substring(2);
			return number;
		}

		private void UpdateConnectedInfo()
		{
			if (this.Origin == CallOrigin.Inbound)
			{
				// The numbers are already formatted, so they are stored without a second pass.
				SetInfoChanged(m_ConnectedNumber, m_ConnectedNumber = this.CallerNumber, (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CONNECTEDID);
				ConnectedName = this.CallerName;
			}
			else
			{
				SetInfoChanged(m_ConnectedNumber, m_ConnectedNumber = this.CalledNumber, (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CONNECTEDID);
				ConnectedName = this.CalledName;
			}
		}
		private void SetInfoChanged(string oldValue, string newValue, uint changedInfo)
		{
			// Null and empty count as equal, so going from null to "" flags nothing. Flags only
			// accumulate here; nothing in this method clears them.
			if (String.IsNullOrEmpty(oldValue) ? !String.IsNullOrEmpty(newValue) : !oldValue.Equals(newValue))
				m_InfoChanged |= changedInfo;
		}

		public void SetState(CallState state)
		{
			if(log.IsDebugEnabled)
			{
				log.DebugFormat("SetState: Setting state to {0} of call {1}.", Enum.GetName(typeof(CallState), state), this.m_Id); 
			}
			// Connected info is copied before SignalInfo, so the flags it sets are already in
			// m_InfoChanged at that point. The info is signalled before the new state is stored
			// and signalled.
			if (state == CallState.Connected) UpdateConnectedInfo();
			SignalInfo();
			this.m_State = state;
			SignalState();
		}

		public void SetProperties(IDictionary<string, object> callProperties)
		{
			// Keys are the enum member names. A missing key throws KeyNotFoundException and a
			// non-string value throws InvalidCastException; null values are accepted.
			CallerName = (string)callProperties[Enum.GetName(typeof(CallProperties), CallProperties.Caller_Name)];
			CallerNumber = (string)callProperties[Enum.GetName(typeof(CallProperties), CallProperties.Caller_Number)];
			CalledName = (string)callProperties[Enum.GetName(typeof(CallProperties), CallProperties.Called_Name)];
			CalledNumber = (string)callProperties[Enum.GetName(typeof(CallProperties), CallProperties.Called_Number)];
		}

		/// <summary>
		/// Gets the direction of the call (outbound or inbound)
		/// </summary>
		public CallOrigin Origin
		{
			get
			{
				return m_Origin;
			}
		}

		/// <summary>
		/// Gets and sets the current state of the call
		/// </summary>
		public CallState State
		{
			get { return m_State; }
			// This setter only stores the state and signals nothing; SetState is the signalling
			// path.
			set { m_State = value; }
		}

		/// <summary>
		/// Gets the unique handle of the call
		/// </summary>
		public IntPtr Handle
		{
			get { return m_Handle; }
		}

		/// <summary>
		/// Gets the unique TAPI handle of the call which was reported long ago to TAPI
		/// </summary>
		public HTAPICALL__* TapiHandle
		{
			get { return m_TapiHandle; }
		}

		/// <summary>
		/// Gets the telephone line the call arrived on (or depart from)
		/// </summary>
		public Line TelLine
		{
			get { return m_Line; }
		}

		/// <summary>
		/// Gets and sets the the phone number of the caller. If the number is changed
		/// it will immediately be reported to TAPI.
		/// </summary>
		public string CallerNumber
		{
			get { return m_CallerNumber; }
			// The formatted value is stored and compared, so a raw number that formats to the
			// current value flags no change.
			set { string old = m_CallerNumber; SetInfoChanged(old, m_CallerNumber = i18nNumber(value), (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CALLERID); }
		}

		/// <summary>
		/// Gets and sets the name of caller. If the name is changed
		/// it will immediately be reported to TAPI.
		/// </summary>
		public string CallerName
		{
			get { return m_CallerName; }
			// Names are stored as given, without number formatting.
			set { string old = m_CallerName; m_CallerName = value; SetInfoChanged(old, value, (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CALLERID); }
		}

		/// <summary>
		/// Gets and sets the the phone number of the call destination. If the number is changed
		/// it will immediately be reported to TAPI.
		/// </summary>
		public string CalledNumber
		{
			get { return m_CalledNumber; }
			set { string old = m_CalledNumber; SetInfoChanged(old, m_CalledNumber = i18nNumber(value), (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CALLEDID); }
		}

		/// <summary>
		/// Gets and sets the name of the call destination. If the name is changed
		/// it will immediately be reported to TAPI.
		/// </summary>
		public string CalledName
		{
			get { return m_CalledName; }
			set { string old = m_CalledName; m_CalledName = value; SetInfoChanged(old, value, (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CALLEDID); }
		}

		/// <summary>
		/// Gets and sets the the phone number of the connected party. If the number is changed
		/// it will immediately be reported to TAPI. The default value is the caller number for
		/// an inbound call and the called number for an outbound call.
		/// </summary>
		public string ConnectedNumber
		{
			get { return m_ConnectedNumber; }
			set { string old = m_ConnectedNumber; SetInfoChanged(old, m_ConnectedNumber = i18nNumber(value), (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CONNECTEDID); }
		}

		/// <summary>
		/// Gets and sets the name of the party which is currently connected. If the name is changed
		/// it will immediately be reported to TAPI. The default value is the caller name for
		/// an inbound call and the called name for an outbound call.
		/// </summary>
		public string ConnectedName
		{
			get { return m_ConnectedName; }
			set { string old = m_ConnectedName; m_ConnectedName = value; SetInfoChanged(old, value, (uint)LINECALLINFOSTATE.LINECALLINFOSTATE_CONNECTEDID); }
		}

		public string SrcPhone { get { return m_SrcPhone; } }

		/// <summary>
		/// Gets the unique string-identifier of this call
		/// </summary>
		public string Id { get { return m_Id; } set { m_Id = value; } }
	}
}
