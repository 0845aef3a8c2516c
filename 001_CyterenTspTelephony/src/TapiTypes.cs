using System;

namespace Cyteren.Tsp.Telephony
{
	public enum LineState
	{
		Unknown,
		Creating,
		Enumerated,
		Active,
		Inactive
	}

	public enum CallOrigin
	{
		Inbound,
		Outbound
	}

	/// <summary>The LINECALLINFOSTATE_ flags of tapi.h that a LINE_CALLINFO message carries.</summary>
	[Flags]
	public enum LINECALLINFOSTATE : uint
	{
		LINECALLINFOSTATE_CALLERID = 0x00008000,
		LINECALLINFOSTATE_CALLEDID = 0x00010000,
		LINECALLINFOSTATE_CONNECTEDID = 0x00020000
	}

	/// <summary>TAPI's line callback (LINEEVENT of tspi.h); the handles cross it as IntPtr.</summary>
	public delegate void LINEEVENT(IntPtr htLine, IntPtr htCall, uint dwMsg, ulong dwParam1, ulong dwParam2, ulong dwParam3);

	/// <summary>LINEERR_ values of tapi.h.</summary>
	internal static class NativeConstants
	{
		public const int LINEERR_BADDEVICEID = unchecked((int)0x80000002);
		public const int LINEERR_INVALADDRESS = unchecked((int)0x80000010);
		public const int LINEERR_INVALCALLHANDLE = unchecked((int)0x80000018);
		public const int LINEERR_INVALLINESTATE = unchecked((int)0x8000002C);
		public const int LINEERR_OPERATIONFAILED = unchecked((int)0x80000048);
	}

	internal static unsafe class TapiNative
	{
		/// <summary>Hands a line event to TAPI's callback; nothing is sent while no callback is set.</summary>
		public static void LineEventProc(LINEEVENT eventProc, HTAPILINE__* htLine, HTAPICALL__* htCall, uint msg, ulong param1, ulong param2, ulong param3)
		{
			if (eventProc != null)
			{
				eventProc((IntPtr)htLine, (IntPtr)htCall, msg, param1, param2, param3);
			}
		}
	}
}
