using System;

namespace CmnWebAPI
{
	/// <summary>
	/// An exception that happened in the web API service, rebuilt on the client from the
	/// ExceptionInfo of the reply.
	/// </summary>
	public class RemoteException : Exception
	{
		public ExceptionInfo Info { get; protected set; }

		public RemoteException(ExceptionInfo info)
			: base(info["Message"])
		{
			Info = info;
		}

		/// <summary>
		/// Includes the remote exception's type and stack trace, which the local one lacks.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}: {1}{2}{3}", Info["ExceptionType"] ?? GetType().FullName, Message, Environment.NewLine, Info["StackTrace"]);
		}
	}
}
