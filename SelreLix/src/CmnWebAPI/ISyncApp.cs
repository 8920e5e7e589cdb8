using System;

namespace CmnWebAPI
{
	/// <summary>
	/// The application a web API client works for. A client tells it when the service wants a new
	/// login; Do runs the request on the application's own thread.
	/// </summary>
	public interface ISyncApp
	{
		void Do(Action action);
		void SetSyncServiceRequiresLogin(ClientBase client);
	}
}
