using System;

namespace CmnGeneral
{
	/// <summary>
	/// Uri helpers.
	/// </summary>
	public static class UriExtensions
	{
		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Appends path segments to the URI's path (unlike new Uri(base, relative), which replaces the last
		/// segment): http://h/app + "API/PdbSync/X" gives http://h/app/API/PdbSync/X.
		/// </summary>
		public static Uri Append(this Uri uri, string relativePath)
		{
			UriBuilder builder = new UriBuilder(uri);
			builder.Path = builder.Path.TrimEnd('/') + "/" + relativePath.TrimStart('/');
			return builder.Uri;
		}
	}
}
