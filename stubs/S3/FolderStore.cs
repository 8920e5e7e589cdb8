// Part of a stand-in for Amazon S3, used for tests and local runs only: the objects of each bucket
// kept as files under a root folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace S3StandIn
{
	/// <summary>
	/// Bucket b, key "x/y/z" is stored as file &lt;root&gt;/b/x/y/z$ : every key segment but the last is a folder,
	/// the last one is a file with the suffix '$'. A key can so be both an object and the prefix of other keys
	/// ("t.bin" and "t.bin/B0.blk"). Segments are percent-encoded except for letters, digits, '-', '_' and '.';
	/// an empty segment (a leading, doubled or trailing '/') is written "%", "." and ".." have their dots encoded.
	/// Every bucket exists; its folder is made by the first write.
	/// </summary>
	public sealed class FolderStore
	{
		private const string OBJECT_SUFFIX = "$";
		private readonly string m_Root;
		private readonly object m_Lock = new object();

		public FolderStore(string rootFolder)
		{
			m_Root = Path.GetFullPath(rootFolder);
			Directory.CreateDirectory(m_Root);
		}

		public sealed class ObjectEntry
		{
			public string Key;
			public long Size;
			public DateTime LastModifiedUtc;
		}

		public byte[] Read(string bucket, string key, out DateTime lastModifiedUtc)
		{
			string path = ObjectPath(bucket, key);
			lastModifiedUtc = default(DateTime);
			try
			{
				lastModifiedUtc = File.GetLastWriteTimeUtc(path);
				return File.ReadAllBytes(path);
			}
			catch (FileNotFoundException)
			{
				return null;
			}
			catch (DirectoryNotFoundException)
			{
				return null;
			}
		}

		public void Write(string bucket, string key, byte[] data)
		{
			string path = ObjectPath(bucket, key);
			// Written beside the object and then moved over it, so a reader sees either the old or the new content.
			string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			lock (m_Lock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(tempPath, data);
				File.Move(tempPath, path, true);
			}
		}

		/// <summary>Deleting a missing key succeeds, as in S3.</summary>
		public void Delete(string bucket, string key)
		{
			string path = ObjectPath(bucket, key);
			string bucketFolder = BucketFolder(bucket);
			lock (m_Lock)
			{
				if (!File.Exists(path))
					return;
				File.Delete(path);
				// Folders left empty go too, up to the bucket's folder.
				for (string dir = Path.GetDirectoryName(path);
					dir.Length > bucketFolder.Length && !Directory.EnumerateFileSystemEntries(dir).Any();
					dir = Path.GetDirectoryName(dir))
				{
					Directory.Delete(dir);
				}
			}
		}

		/// <summary>All keys of the bucket that start with prefix, in ordinal order.</summary>
		public List<ObjectEntry> List(string bucket, string prefix)
		{
			string bucketFolder = BucketFolder(bucket);
			var result = new List<ObjectEntry>();
			if (!Directory.Exists(bucketFolder))
				return result;
			foreach (string file in Directory.EnumerateFiles(bucketFolder, "*" + OBJECT_SUFFIX, SearchOption.AllDirectories))
			{
				string relative = Path.GetRelativePath(bucketFolder, file);
				string[] segments = relative.Split(Path.DirectorySeparatorChar);
				string last = segments[segments.Length - 1];
				segments[segments.Length - 1] = last.Substring(0, last.Length - OBJECT_SUFFIX.Length);
				string key = string.Join("/", segments.Select(DecodeSegment));
				if (!key.StartsWith(prefix ?? "", StringComparison.Ordinal))
					continue;
				var info = new FileInfo(file);
				try
				{
					result.Add(new ObjectEntry { Key = key, Size = info.Length, LastModifiedUtc = info.LastWriteTimeUtc });
				}
				catch (FileNotFoundException)
				{
					// deleted while listing
				}
			}
			result.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
			return result;
		}

		private string BucketFolder(string bucket)
		{
			return Path.Combine(m_Root, EncodeSegment(bucket));
		}

		private string ObjectPath(string bucket, string key)
		{
			string[] segments = key.Split('/').Select(EncodeSegment).ToArray();
			segments[segments.Length - 1] += OBJECT_SUFFIX;
			return Path.Combine(BucketFolder(bucket), Path.Combine(segments));
		}

		private static string EncodeSegment(string segment)
		{
			if (segment.Length == 0)
				return "%";
			var sb = new StringBuilder();
			bool bDotsOnly = segment.All(c => c == '.');
			foreach (byte b in Encoding.UTF8.GetBytes(segment))
			{
				char c = (char)b;
				bool bPlain = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
					|| c == '-' || c == '_' || (c == '.' && !bDotsOnly);
				if (bPlain)
					sb.Append(c);
				else
					sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		private static string DecodeSegment(string segment)
		{
			return segment == "%" ? "" : Uri.UnescapeDataString(segment);
		}
	}
}
