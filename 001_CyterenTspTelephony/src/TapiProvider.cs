/*
 * Turns TSPI calls into calls on one static LineManager and returns TAPI result codes.
 * providerEnumDevices creates the manager, so it must run before the other methods;
 * providerShutdown disposes it and sets it to null. Each method runs its work through Run, which
 * turns a TapiException into its error code. Out values are copied from locals after Run, so on
 * failure they keep their defaults.
 */
using System;
using log4net;

namespace Cyteren.Tsp.Telephony
{
	/// <summary>Call information as TSPI_lineGetCallInfo hands it to TAPI.</summary>
	public class LINECALLINFO
	{
		public CallOrigin Origin;
		public string CallerNumber;
		public string CallerName;
		public string CalledNumber;
		public string CalledName;
		public string ConnectedNumber;
		public string ConnectedName;
	}

	/// <summary>
	/// The managed side of the TSPI exports. Each returns 0 or the error code of the
	/// TapiException it caught.
	/// </summary>
	public static class TapiProvider
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(TapiProvider));

		private static LineManager s_LineManager;

		/// <summary>
		/// Any exception other than TapiException passes out to the caller; a TapiException is
		/// logged at Info level and its ErrorCode returned.
		/// </summary>
		private static int Run(Action action)
		{
			try
			{
				action();
				return 0;
			}
			catch (TapiException ex)
			{
				log.Info("TapiProvider: " + ex.Message);
				return ex.ErrorCode;
			}
		}

		/// <summary>
		/// Replaces any earlier manager; numLines stays 0 if creating it or counting lines throws a
		/// TapiException.
		/// </summary>
		public static int providerEnumDevices(uint permanentProviderId, out uint numLines, IntPtr hProvider, LINEEVENT lineCreateProc)
		{
			uint lines = 0;
			int result = Run(() =>
			{
				s_LineManager = new LineManager(hProvider, lineCreateProc);
				lines = s_LineManager.GetNumLines();
			});
			numLines = lines;
			return result;
		}

		public static int providerInit(uint lineDeviceIdBase)
		{
			return Run(() => s_LineManager.InitLineDeviceIdBase(lineDeviceIdBase));
		}

		public static int providerCreateLineDevice(IntPtr tempId, uint deviceId)
		{
			// The temporary id is the line handle TAPI got with LINE_CREATE; that line is looked
			// up by it and given its final device id.
			return Run(() => s_LineManager.FirstTimeActivateLine(s_LineManager.FindByHandle(tempId), deviceId));
		}

		public static int providerShutdown()
		{
			return Run(() =>
			{
				// Calls are disposed before the lines, and the field is cleared only if both
				// succeed.
				s_LineManager.CallManager.Dispose();
				s_LineManager.Dispose();
				s_LineManager = null;
			});
		}

		public static int lineGetDevCaps(uint deviceId, out string lineName, out uint permanentLineId)
		{
			Line line = null;
			int result = Run(() => line = s_LineManager.FindById(deviceId));
			// When the lookup fails, line is still null, so TAPI gets a null name and id 0.
			lineName = line == null ? null : line.Name;
			permanentLineId = line == null ? 0 : line.PermanentId;
			return result;
		}

		public static int lineOpen(uint deviceId, IntPtr htLine, out IntPtr hdLine, LINEEVENT lineEventProc)
		{
			IntPtr handle = IntPtr.Zero;
			int result = Run(() =>
			{
				Line line = s_LineManager.FindById(deviceId);
				line.Open(htLine, lineEventProc);
				// The line's own handle goes back to TAPI as hdLine; lineClose and
				// lineGetLineDevStatus later look the line up by it.
				handle = line.Handle;
			});
			hdLine = handle;
			return result;
		}

		public static int lineClose(IntPtr hdLine)
		{
			return Run(() => s_LineManager.LineClose(hdLine));
		}

		public static int lineGetLineDevStatus(IntPtr hdLine, out uint numActiveCalls)
		{
			uint calls = 0;
			int result = Run(() => calls = s_LineManager.FindByHandle(hdLine).GetNumActiveCalls());
			numActiveCalls = calls;
			return result;
		}

		public static unsafe int lineMakeCall(IntPtr hdLine, IntPtr htCall, out IntPtr hdCall, string destAddress, uint countryCode)
		{
			IntPtr handle = IntPtr.Zero;
			int result = Run(() => s_LineManager.FindByHandle(hdLine).MakeCall((HTAPICALL__*)htCall, countryCode, destAddress, ref handle));
			hdCall = handle;
			return result;
		}

		public static int lineDrop(IntPtr hdCall)
		{
			return Run(() => s_LineManager.CallManager.DropCall(hdCall));
		}

		public static int lineCloseCall(IntPtr hdCall)
		{
			return Run(() => s_LineManager.CallManager.CloseCall(hdCall));
		}

		public static int lineGetCallInfo(IntPtr hdCall, out LINECALLINFO callInfo)
		{
			LINECALLINFO info = null;
			int result = Run(() =>
			{
				Call call = s_LineManager.CallManager[hdCall];
				info = new LINECALLINFO
				{
					Origin = call.Origin,
					CallerNumber = call.CallerNumber,
					CallerName = call.CallerName,
					CalledNumber = call.CalledNumber,
					CalledName = call.CalledName,
					ConnectedNumber = call.ConnectedNumber,
					ConnectedName = call.ConnectedName
				};
			});
			callInfo = info;
			return result;
		}
	}
}
