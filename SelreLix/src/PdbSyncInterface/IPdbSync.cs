using System;

namespace PdbSyncInterface
{
	/// <summary>
	/// A sync database opened directly, not through the web API. PdbSyncDirect implements it; the
	/// calls that only a direct connection offers (database setup, local change packaging, table
	/// import) are reached through PdbSyncDirect itself, so nothing beyond IDisposable is named here.
	/// </summary>
	public interface IPdbSync : IDisposable
	{
	}
}
