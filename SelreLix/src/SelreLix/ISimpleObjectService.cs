using System;

namespace SelreLix
{
	//#################################################################################################################
	/// <summary>
	/// A minimal file store under one root, addressed by relative virtual paths, which ObjectServicePublisher
	/// maps the publishes onto (a local folder, an S3 bucket).
	/// </summary>
	public interface ISimpleObjectService : IDisposable
	{
		int GetBlockSize();

		bool FileExists(string virtualFilePath);

		/// <summary>
		/// A position below 0 reads the file from its start; null means no data at or after the position.
		/// </summary>
		byte[] ReadFileBlock(string virtualFilePath, long position = -1);

		/// <summary>
		/// Writes buffer[offset .. offset+count) (count -1: to the end of buffer). With a position below 0 this is
		/// the whole file; with a position the file's length becomes position + count.
		/// </summary>
		void WriteFileBlock(string virtualFilePath, byte[] buffer, int offset = 0, int count = -1, long position = -1);

		/// <summary>
		/// The top-level directories under the root, each usable as a path by the other methods.
		/// </summary>
		string[] GetDirectories();

		void DeleteDirectory(string directoryName);
	}
}
