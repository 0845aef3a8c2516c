/*
 * Builds a call from its TAPI handle, origin, id, line and number-format options, and reports its
 * changes to TAPI as LINE_CALLINFO and LINE_CALLSTATE messages through its Line's FireEvent.
 */
using System;

namespace Cyteren.Tsp.Telephony
{
	internal unsafe partial class Call
	{
		/// <summary>
		/// Message codes passed as dwMsg to FireEvent.
		/// </summary>
		private const uint LINE_CALLINFO = 1;
		private const uint LINE_CALLSTATE = 2;

		public Call(IntPtr handle, HTAPICALL__* tapiHandle, CallOrigin origin, string callId, Line line,
			bool useGermanNumberFormat, string removeNumberPrefix, string prefixReplacement)
		{
			m_Handle = handle;
			m_TapiHandle = tapiHandle;
			m_Origin = origin;
			m_Id = callId;
			m_Line = line;
			m_UseGermanNumberFormat = useGermanNumberFormat;
			m_RemoveNumberPrefix = removeNumberPrefix;
			m_PrefixReplacement = prefixReplacement;
		}

		// Reports the changed call info flags to TAPI and clears them
		private void SignalInfo()
		{
			// With no flag set, no empty LINE_CALLINFO is sent.
			if (m_InfoChanged != 0)
			{
				m_Line.FireEvent(m_TapiHandle, LINE_CALLINFO, m_InfoChanged, 0, 0);
				// Clearing after firing reports each flag once; flags set later go out with the
				// next call.
				m_InfoChanged = 0;
			}
		}

		// Reports the current call state to TAPI
		private void SignalState()
		{
			m_Line.FireEvent(m_TapiHandle, LINE_CALLSTATE, (ulong)m_State, 0, 0);
		}
	}
}
