using Microsoft.AspNetCore.Mvc;

using SelreLix.WebApp.API;

namespace SelreLix.WebApp
{
	/// <summary>
	/// The concrete controller that hosts PdbSyncControllerBase under "API/PdbSync". ApiController
	/// binds each action's input parameters from the request body, as the client sends them.
	/// </summary>
	[ApiController]
	[Route("API/PdbSync")]
	public class PdbSyncController : PdbSyncControllerBase
	{
	}
}
