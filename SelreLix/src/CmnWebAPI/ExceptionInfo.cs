using System;
using System.Collections.Generic;

namespace CmnWebAPI
{
	/// <summary>
	/// A server-side exception as it travels back to a web API client: named text values such as
	/// "Message", "ExceptionType" and "StackTrace". It serialises as a plain object.
	/// </summary>
	public class ExceptionInfo : Dictionary<string, string>
	{
		/// <summary>
		/// A missing key reads as null, so a reply without some entry still reports the rest.
		/// </summary>
		public new string this[string key]
		{
			get { string value; return TryGetValue(key, out value) ? value : null; }
			set { base[key] = value; }
		}
	}
}
