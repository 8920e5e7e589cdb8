namespace CmnGeneral
{
	/// <summary>
	/// Two values, settable in an object initializer.
	/// </summary>
	public class SimplePair<TA, TB>
	{
		public TA A { get; set; }
		public TB B { get; set; }

		public SimplePair()
		{
		}
		public SimplePair(TA a, TB b)
		{
			A = a;
			B = b;
		}
	}
}
