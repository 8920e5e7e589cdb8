namespace CmnGeneral
{
	/// <summary>
	/// Two values, settable in an object initializer.
	/// </summary>
	public class SimplePair<TA, TB>
	{
		public TA A { get; set; }
		public TB B { get; set; }
	}
}
