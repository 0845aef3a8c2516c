using System;
using log4net;
using Microsoft.Win32;
using System.Collections.Generic;
using Cyteren.Integration.Uci.V20;


namespace Cyteren.Tsp.Telephony
{
	/// <summary>
	/// CallManager is the clearing house for calls. It holds a list of all current 
	/// active calls in the system and provides methods for look-up, enumeration and
	/// call creation. One global instance is present to create a global call-environment.
	/// As opposed to Line and Phone, no level of enumeration is implemented, because of the
	/// fact there only exists this one global instance, which is available everywhere.
	/// </summary>
	internal unsafe class CallManager : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(CallManager));

		/// <summary>
		/// Call counter used to generate call handles
		/// </summary>
		uint m_CallCounter = 0;

		// caching the current config, because a call shouldn't change it's formatting mode
		// and since also the prefix removal/replacement config shouldn't change in the middle
		// of a call.
		private bool m_UseGermanNumberFormat;
		private string m_RemoveNumberPrefix;
		private string m_PrefixReplacement;

		/// <summary>
		/// List of calls, indexed by their handle
		/// </summary>
		IDictionary<IntPtr, Call> m_Calls;

		/// <summary>
		/// Creates a new outbound or inbound call. The handle should have the
		/// open call status when this method completes. This makes sure the handle is valid
		/// when the state is reported for the first time.
		/// </summary>
		/// <param name="callId">The unique ID for this particular call</param>
		/// <param name="origin">Direction of the call (outbound or inbound)</param>
		/// <param name="tapiCallHandle">The call handle provided by TAPI</param>
		/// <param name="line">The telephone line this call applies on</param>
		/// <returns>The newly created call object</returns>
		public Call CreateNewCall(string callId, CallOrigin origin, HTAPICALL__* tapiCallHandle, Line line)
		{
			return CreateNewCall(GetNewCallHandle(), callId, origin, tapiCallHandle, line);
		}

		/// <summary>
		/// Creates a call the server started. TAPI is asked for its handle of the new call
		/// through LINE_NEWCALL before the call is created.
		/// </summary>
		public Call CreateNewCall(string callId, CallOrigin origin, Line line)
		{
			IntPtr callHandle = GetNewCallHandle();
			HTAPICALL__* tapiCallHandle = null;
			GetNewTapiCallHandle(callHandle, &tapiCallHandle, line);
			return CreateNewCall(callHandle, callId, origin, tapiCallHandle, line);
		}

		private Call CreateNewCall(IntPtr callHandle, string callId, CallOrigin origin, HTAPICALL__* tapiCallHandle, Line line)
		{
			// The settings read by this manager's constructor are handed to every call, so each
			// call keeps the formatting it was created with.
			Call call = new Call(callHandle, tapiCallHandle, origin, callId, line, m_UseGermanNumberFormat, m_RemoveNumberPrefix, m_PrefixReplacement);
			// The call is added to the manager before the line. Dictionary.Add throws
			// ArgumentException on a duplicate handle, so the line never receives such a call.
			AddCall(call);
			line.AddCall(call);
			return call;
		}

		private IntPtr GetNewCallHandle()
		{
			// The counter is incremented first, so handles start at 1. In the default unchecked
			// context, counts above int.MaxValue become negative IntPtr values, and after the uint
			// wraps a handle still in use would make AddCall throw.
			return new IntPtr((int)++m_CallCounter);
		}

		/// <summary>
		/// Removes the specified call from the internal call handling structures. After
		/// this method completes is should not have any reference to the call handle or
		/// similar data.
		/// </summary>
		/// <param name="call"></param>
		private void RemoveCall(Call call)
		{
			// lock(this) guards m_Calls and is the same lock the indexer and AddCall take.
			lock (this)
			{
				m_Calls.Remove(call.Handle);
			}
		}

		private void AddCall(Call call)
		{
			lock (this)
			{
				m_Calls.Add(call.Handle, call);
			}
		}

		/// <summary>
		/// Gets a call by its telephony handle. This is an indexer method, it
		/// also allows subscripting an instance of a CallManager class.
		/// </summary>
		/// <param name="handle"></param>
		[System.Runtime.CompilerServices.IndexerName("Calls")]
		public Call this[IntPtr handle]
		{
			get
			{
				Call call;
				lock (this)
				{
					// An unknown handle is reported to TAPI as LINEERR_INVALCALLHANDLE, and the
					// message shows the handle as 8 hex digits.
					if (!m_Calls.ContainsKey(handle))
						throw new TapiException(String.Format("Invalid call handle 0x{0:X8}", handle), NativeConstants.LINEERR_INVALCALLHANDLE);
					call = m_Calls[handle];
				}
				return call;
			}
		}

		/// <summary>
		/// Drops the specified call. The call object doesn't need to be valid empty,
		/// i.e. the CloseCall method is called next.
		/// </summary>
		/// <param name="callHandle">Unique call handle</param>
		public void DropCall(IntPtr callHandle)
		{
			if (log.IsDebugEnabled) log.DebugFormat("DropCall: TAPI  --->  TSP # LineDrop(callHandle=0x{0:X8})", callHandle);
			Call call = this[callHandle];
			call.TelLine.DropCall(call);
		}

		/// <summary>
		/// Closes the call and removes all references and releases all resources.
		/// </summary>
		/// <param name="callHandle"></param>
		public void CloseCall(IntPtr callHandle)
		{
			if (log.IsDebugEnabled) log.DebugFormat("CloseCall: TAPI  --->  TSP # LineCloseCall(callHandle=0x{0:X8})", callHandle);
			Call call = this[callHandle];
			// The line's lock is held while the call is removed from both collections. RemoveCall
			// then takes lock(this), so the lock order here is line first, then manager.
			lock (call.TelLine)
			{
				if (log.IsDebugEnabled) log.DebugFormat("CloseCall: Call found, removing from list (id={0}, number={1}, phone={2})", call.Id, call.CalledNumber, call.SrcPhone);
				// Setting State directly stores Idle without calling SignalState.
				call.State = CallState.Idle;
				RemoveCall(call);
				call.TelLine.RemoveCall(call);
			}
		}

		/// <summary>
		/// Constructs a new instance of this class. An internal list will
		/// be created, which will hold all current calls.
		/// </summary>
		public CallManager()
		{
			m_Calls = new Dictionary<IntPtr, Call>();

			// The registry is read only once, here; later changes are not seen by this instance.
			m_UseGermanNumberFormat = GetUseGermanNumberFormat();
			m_RemoveNumberPrefix = GetRemoveNumberPrefix();
			m_PrefixReplacement = GetPrefixReplacement();
		}

		static void GetNewTapiCallHandle(IntPtr callHandle, HTAPICALL__** hCall, Line line)
		{
			log.Debug("GetNewTapiCallHandle: TAPI  <---  TSP # LineEvent.NewCall(...)");
			// TAPI writes its handle for the new call into *hCall. A null result is only logged,
			// so the caller has to check it.
			line.FireEvent(null, 500, (ulong)callHandle.ToInt32(), (ulong)hCall, 0);
			if (*hCall == null)
				log.Error("GetNewTapiCallHandle: TAPI didn't return a valid call handle. (Busy?)");
		}

		static bool GetUseGermanNumberFormat()
		{
			byte[] value = null;
			RegistryKey key;

			// If the key is missing, the defaults are false and null prefixes.
			key = Registry.LocalMachine.OpenSubKey("Software\\CYTEREN\\TSP");
			if (key != null)
				try
				{
					// The value must be binary and only a first byte of 1 enables the format. A
					// missing value gives null and a different type fails the cast; both are
					// caught and give false.
					value = (byte[])key.GetValue("UseGermanNumberFormat");
					if ((value.Length > 0) && (value[0] == 1)) return true;
				}
				catch (Exception ke) { log.Debug("GetUseGermanNumberFormat: Could not read UseGermanNumberFormat from registry.", ke); }
				finally { key.Close(); }
			return false;
		}

		static string GetRemoveNumberPrefix()
		{
			RegistryKey key;

			key = Registry.LocalMachine.OpenSubKey("Software\\CYTEREN\\TSP");
			if (key != null)
				try
				{
					// A missing value gives null, and a non-string value throws
					// InvalidCastException, which is caught and also gives null.
					return (string)key.GetValue("RemoveNumberPrefix");
				}
				catch (Exception ke) { log.Debug("GetRemoveNumberPrefix: Could not read RemoveNumberPrefix from registry.", ke); }
				finally { key.Close(); }
			return null;
		}

		static string GetPrefixReplacement()
		{
			RegistryKey key;

			key = Registry.LocalMachine.OpenSubKey("Software\\CYTEREN\\TSP");
			if (key != null)
				try
				{
					return (string)key.GetValue("PrefixReplacement");
				}
				catch (Exception ke) { log.Debug("GetPrefixReplacement: Could not read PrefixReplacement from registry.", ke); }
				finally { key.Close(); }
			return null;
		}

		~CallManager()
		{
			Dispose(false);
		}

		private void ReleaseResources()
		{
		}


		/// <summary>
		/// Releases unmanaged resources used by this instance
		/// </summary>
		/// <param name="disposing">true, if called manually; false, if not</param>
		protected virtual void Dispose(bool disposing)
		{
			// The finalizer passes false, so ReleaseResources only runs on an explicit Dispose.
			if (disposing)
				ReleaseResources();
		}

		/// <summary>
		/// Releases unmanaged resources used by this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
