namespace RaldaVo.SiteLicensing
{
	///  <summary>
	/// StatisticsResponse
	/// This is the response to a statistics request, carrying the statistics as a string.
	///  </summary>
	internal class StatisticsResponse : Response
	{
		/// <SUMMARY>statistics string</SUMMARY>
		private string m_Statistics;

		/// <SUMMARY>statistics string</SUMMARY>
		public string Statistics
		{
			get
			{
				return m_Statistics;
			}
		}	//	public string Statistics

		/// <SUMMARY>Constructor</SUMMARY>
		/// <PARAM name="Statistics">statistics string</PARAM>
		public StatisticsResponse(string Statistics) : base(CMD_GET_STATISTICS)
		{
			m_Statistics = Statistics;
		}

		/// <SUMMARY>get response as a single string</SUMMARY>
		/// <RETURNS>string representation</RETURNS>
		public override string GetAsString()
		{
			// There is no separator between the code and the statistics text, so the reader takes
			// everything after the three-character code as the statistics string.
			return m_Code + m_Statistics;
		}	//	public override string GetAsString()
	}	//	internal class StatisticsResponse : Response
}	//	namespace RaldaVo.SiteLicensing
