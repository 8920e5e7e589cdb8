using System;
using System.Runtime.Serialization;

namespace CmnWebAPI
{
	/// <summary>
	/// The reply of a web API call that returns a value: the value, or the error that stopped it.
	/// A struct, so that a default instance can have Output cleared on a failure path.
	/// </summary>
	[DataContract]
	public struct OutputWrapper<T>
	{
		[DataMember]
		public T Output;

		[DataMember]
		public ExceptionInfo Error;
	}
}
