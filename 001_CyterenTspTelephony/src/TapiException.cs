using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Cyteren.Tsp.Telephony
{
	/// <summary>
	/// Remoting and cross-AppDomain transfer serialize exceptions, so the error code has to be
	/// carried by GetObjectData and the serialization constructor.
	/// </summary>
	[Serializable]
	public class TapiException : Exception
	{
		private int m_ErrorCode;

		public TapiException(string message, int errorCode, Exception innerException)
				: base(message, innerException)
		{
			m_ErrorCode = errorCode;
		}

		public TapiException(string message, int errorCode)
				: base(message)
		{
			m_ErrorCode = errorCode;
		}

		/// <summary>
		/// Constructors without an error code leave ErrorCode at 0.
		/// </summary>
		public TapiException(string message, Exception innerException)
				: base(message, innerException)
		{}

		public TapiException(string message)
				: base(message)
		{}

		public TapiException()
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="TapiException"/> class
		/// with serialized data.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="info"/> parameter is null.
		/// </exception>
		/// <exception cref="SerializationException">
		/// The class name is null or <see cref="Exception.HResult"/> is zero (0).
		/// </exception>
		protected TapiException(SerializationInfo info, StreamingContext context)
				: base(info, context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			// The stream must contain the ErrorCode entry, or GetInt32 throws. Data written by
			// GetObjectData below always includes it.
			m_ErrorCode = info.GetInt32("ErrorCode");
		}

		/// <summary>
		/// When overridden in a derived class, sets the <see cref="SerializationInfo"/>
		/// with information about the exception.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="info"/> parameter is null.
		/// </exception>
		/// <exception cref="System.Security.SecurityException">
		/// The caller does not have the required permission.
		/// </exception>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The null check comes before the base call, so the documented ArgumentNullException
			// is thrown by this class.
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			base.GetObjectData(info, context);

			// The key has to stay "ErrorCode" to match the read in the serialization constructor.
			info.AddValue("ErrorCode", m_ErrorCode);
		}

		public int ErrorCode
		{
			get
			{
				return m_ErrorCode;
			}
		}
	}
}
