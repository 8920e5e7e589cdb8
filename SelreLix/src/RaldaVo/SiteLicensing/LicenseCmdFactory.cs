/*
 * Turns a command code and its tab-separated parameter string into the matching Request subclass,
 * whose constructor parses the fields and throws ArgumentException when too few are present.
 */
namespace RaldaVo.SiteLicensing
{
	using System;

	internal class LicenseCmdFactory
	{
		public static Request GetRequest(string Code, string Params)
		{
			Request r;

			switch(Code)
			{
				case BaseCommand.CMD_FIRST_TIME_LICENSE:
					r = new FirstTimeLicenseRequest(Params);
					break;

				case BaseCommand.CMD_LICENSE_UPDATE:
					r = new LicenseUpdateRequest(Params);
					break;

				case BaseCommand.CMD_LOCAL_SERVER_ADDRESS:
					r = new LocalServiceAddressRequest(Params);
					break;

				default:
					// Any other code, including CON and VAL, is rejected here.
					throw new ArgumentException();
			}
			return r;
		}	//	public static Request GetRequest(string Code, string Params)



	}	//	public class LicenseCmdFactory
}	//	namespace RaldaVo.SiteLicensing
