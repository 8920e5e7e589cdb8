using System;
using Xunit;

using SelreLix.WebApp.API;

namespace SelreLix.Tests
{
	[Collection("Service")]
	public class ConnectionJobTests
	{
		private readonly ServiceFixture m_Service;

		public ConnectionJobTests(ServiceFixture service)
		{
			m_Service = service;
		}

		[Fact]
		public void ConnectionAndServerFactsThroughTheClient()
		{
			PdbSyncRemotableClient client = m_Service.Login();
			client.TestConnection();
			Assert.NotNull(client.GetLimits());
			long taskID;
			Assert.False(client.CheckForRemoteChanges(out taskID));
			Assert.Equal(-1, taskID);
		}
	}
}
