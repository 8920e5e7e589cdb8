using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CmnGeneral
{
	/// <summary>
	/// String helpers.
	/// </summary>
	public static class StringEx
	{
		private static readonly Regex m_NamedField = new Regex(@"\{(\w+)\}", RegexOptions.Compiled);

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Replaces each {Name} in the template with the value of the property Name of namedValues (for
		/// example an anonymous object), formatted with the invariant culture. Braces around a name that
		/// namedValues does not have stay as they are.
		/// </summary>
		public static string Format(string template, object namedValues)
		{
			Type type = namedValues.GetType();

			return m_NamedField.Replace(template, match =>
			{
				PropertyInfo prop = type.GetProperty(match.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance);
				if (prop == null)
					return match.Value;
				return Convert.ToString(prop.GetValue(namedValues), CultureInfo.InvariantCulture);
			});
		}
	}
}
