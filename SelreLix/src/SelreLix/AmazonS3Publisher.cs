/*
 * Stores files as objects in an S3 bucket, under a configured root prefix, for the
 * ObjectServicePublisher base. A file is either one whole object, or a set of blocks. For a
 * blocked file, the object at the file's own key holds the total length as UTF-8 decimal text, and
 * each block is stored under that key as "B<position in 16 hex digits>.blk". Relative virtual
 * paths become keys by joining them to the root path and turning the platform separator into '/'.
 * Every S3 call runs through PerformWithRetry with the backoff options built in the constructor;
 * the only exceptions are the speculative block read and the folder-object delete.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using CmnGeneral;
using log4net;
using TaskExtensions = CmnGeneral.TaskExtensions;

namespace SelreLix
{
	//#################################################################################################################
	//=================================================================================================################
	public class AmazonS3Publisher : ObjectServicePublisher
	{
		/// <summary>
		/// The location string is XML text, which Configuration parses into the bucket, credential,
		/// region and root settings.
		/// </summary>
		public AmazonS3Publisher(string location) : this(new Configuration(location)) { }
		protected AmazonS3Publisher(Configuration cfg) : base(new ObjectService(cfg), true) { }

		//=============================================================================================================
		protected class ObjectService : ISimpleObjectService, IDisposable
		{
			/// <summary>
			/// After the constructor this always ends with a separator. It prefixes every key and
			/// is stripped again by MakePathFromS3Key.
			/// </summary>
			protected string m_RootPath;
			protected IAmazonS3 m_Client;
			protected string m_BucketName;
			protected TaskExtensions.RetryOptions m_RetryOptions;

			public ObjectService(Configuration cfg)
			{
				// An empty root, or one not ending in a separator, gets the primary separator
				// appended. For example, "pub" becomes "pub\" on Windows, so keys start with
				// "pub/". An empty root becomes a lone separator, so keys start with "/".
				m_RootPath = cfg.RootPath;

				// Ensure Root Path ends with directory separator char!
				if (m_RootPath.Length == 0 || m_RootPath.LastIndexOfAny(m_DirSeparators) != m_RootPath.Length - 1)
					m_RootPath += m_DirSeparators[0];

				AmazonS3Config sc = new AmazonS3Config();

				// The region is looked up by its system name, such as "us-east-1".
				sc.RegionEndpoint = RegionEndpoint.GetBySystemName(cfg.Region);

				m_Client = new AmazonS3Client(cfg.AccessKeyId, cfg.SecretAccessKey, sc);
				m_BucketName = cfg.BucketName;

				// Shared by every retried call: no minimum delay, delays capped at one hour, at
				// most 10 tries with exponential backoff, and each failure logged through the
				// class logger.
				m_RetryOptions = new TaskExtensions.RetryOptions()
				{
					MinimumDelay			= new TimeSpan(0, 0, 0),
					MaximumDelay			= new TimeSpan(1, 0, 0),
					MaximumTries			= 10,
					ExponentialBackoff		= true,
					TriesBeforeBackoff		= 1,
					ReportError				= info => DebugHelp.StdException(log, info.Error),
					CancellationToken		= null
				};
			}

			/// <summary>
			/// The finalizer passes false, so the S3 client is disposed only through an explicit
			/// Dispose call.
			/// </summary>
			~ObjectService()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			public virtual void Dispose(bool bDisposing)
			{
				if (bDisposing)
					m_Client.Dispose();
			}

			//---------------------------------------------------------------------------------------------------------
			public int GetBlockSize()
			{
				// Blocks are 256 KiB, which is 262144 bytes.
				return(MaxFileReadSize);
			}

			//---------------------------------------------------------------------------------------------------------
			public bool FileExists(string virtualFilePath)
			{
				// Existence is checked by listing keys that share the prefix. The file counts as
				// present when a listed key equals the full key, ignoring case. Because a blocked
				// file's length object sits at its bare key, this also reports blocked files.
				bool bFileExists = false;
				string keyName = MakeS3KeyFromPath(virtualFilePath);

				TaskExtensions.PerformWithRetry(() =>
				{
					ListObjectsV2Request listReq = new ListObjectsV2Request();
					listReq.BucketName = m_BucketName;
					listReq.Delimiter = null;
					listReq.Prefix = keyName;

					// Result blocks the calling thread, so a failed request throws inside the
					// retried action and triggers another try.
					ListObjectsV2Response listRes = m_Client.ListObjectsV2Async(listReq).Result;

					bFileExists = listRes.S3Objects.Any(s3obj => s3obj.Key.Equals(keyName, StringComparison.OrdinalIgnoreCase));
				},
				m_RetryOptions);

				return(bFileExists);
			}

			//---------------------------------------------------------------------------------------------------------
			public byte[] ReadFileBlock(string virtualFilePath, long position = -1)
			{
				byte[] data;

				// A negative position means the file is stored as one plain object, which is read
				// whole.
				if (position < 0)
					data = ReadObject(MakeS3KeyFromPath(virtualFilePath));
				else
				{
					Exception readBlockError = null;
					data = null;

					// Fetch the block while the stored file length is being read.
					Task readBlockTask = Task.Run(() =>
					{
						try
						{
							data = ReadObject(MakeS3KeyFromPath(MakeFileBlockPath(virtualFilePath, position)), false);
						}
						catch (Exception e)
						{
							readBlockError = e;
						}
					});

					byte[] lengthData = ReadObject(MakeS3KeyFromPath(virtualFilePath));
					long fileLength = long.Parse(Encoding.UTF8.GetString(lengthData));
					// The wait has to finish before data is inspected, since the background task
					// assigns it.
					readBlockTask.Wait();

					// Reading at or past the stored length returns null to signal end of file. For
					// example, with length 300000, position 262144 reads block
					// B0000000000040000.blk, while position 524288 returns null. If the
					// speculative read failed inside the file, the block is fetched again with
					// retries, and any error then propagates.
					if (position >= fileLength)
						data = null;
					else if (data == null)
						data = ReadObject(MakeS3KeyFromPath(MakeFileBlockPath(virtualFilePath, position)));
				}

				return(data);
			}

			//---------------------------------------------------------------------------------------------------------
			public void WriteFileBlock(string virtualFilePath, byte[] buffer, int offset = 0, int count = -1, long position = -1)
			{
				if (offset < 0 || offset > buffer.Length)
					throw new ArgumentOutOfRangeException("offset");
				// A count of -1 means the rest of the buffer after offset.
				if (count < 0)
					count = buffer.Length - offset;
				else if (count > buffer.Length - offset)
					throw new ArgumentOutOfRangeException("count");

				if (position < 0)
					WriteObject(MakeS3KeyFromPath(virtualFilePath), buffer, offset, count);
				else
				{
					// The length object is rewritten on every block write as position plus count;
					// for example, position 262144 with count 1000 stores "263144". So the
					// recorded length reflects the most recent write, and writing a lower block
					// after a higher one shrinks it.
					byte[] lengthData = Encoding.UTF8.GetBytes((position + count).ToString());
					Task writeLenTask = Task.Run(() => WriteObject(MakeS3KeyFromPath(virtualFilePath), lengthData, 0, lengthData.Length));

					WriteObject(MakeS3KeyFromPath(MakeFileBlockPath(virtualFilePath, position)), buffer, offset, count);
					// The length and block writes run concurrently. Both must finish before
					// returning, and a failure in the length write surfaces from Wait.
					writeLenTask.Wait();
				}
			}

			//---------------------------------------------------------------------------------------------------------
			/// <summary>
			/// Retrieves list of top-level virtual directories in the bucket
			/// </summary>
			/// <returns>Empty array if no directories</returns>
			public string[] GetDirectories()
			{
				ListObjectsV2Request listReq = new ListObjectsV2Request();

				listReq.BucketName = m_BucketName;
				// The "/" delimiter folds every key below the root into one common prefix per
				// first-level folder. For example, "pub/a/x" yields "pub/a/", which maps back to
				// "a" plus a trailing separator.
				listReq.Delimiter = "/";
				listReq.Prefix = MakeS3KeyFromPath("");

				string[] result = null;

				TaskExtensions.PerformWithRetry(() =>
				{
					ListObjectsV2Response listRes = m_Client.ListObjectsV2Async(listReq).Result;

					result = listRes.CommonPrefixes.Select(entry => MakePathFromS3Key(entry)).ToArray();
				},
				m_RetryOptions);

				return(result);
			}

			//---------------------------------------------------------------------------------------------------------
			/// <summary>
			/// Deletes the directory specified (and all its contents).
			/// </summary>
			/// <param name="directoryName">The virtual path of the directory to delete.</param>
			public void DeleteDirectory(string directoryName)
			{
				ListObjectsV2Request listReq = new ListObjectsV2Request();
				listReq.BucketName = m_BucketName;
				// Objects are listed and deleted in batches of at most 100 keys.
				listReq.MaxKeys = 100;

				string prefix = MakeS3KeyFromPath(directoryName);
				bool bHasTrailingSep = (prefix.Length > 0 && prefix.LastIndexOf('/') == prefix.Length - 1);

				DeleteObjectsRequest delReq = new DeleteObjectsRequest();
				delReq.BucketName = m_BucketName;
				delReq.Quiet = true;

				// Delete empty S3 "folder object" for this directory, if one exists.
				if (!bHasTrailingSep && prefix.Length > 0 && FileExists(directoryName))
				{
					delReq.AddKey(prefix);
					m_Client.DeleteObjectsAsync(delReq).Wait();
				}

				// Delete everything in the "directory", if anything.
				if (!bHasTrailingSep)
					prefix += '/';

				listReq.Delimiter = null;
				listReq.Prefix = prefix;

				bool bDone = false;

				// Each pass lists the first keys that are still left and deletes them, so no
				// continuation token is needed. The loop ends when a listing returns fewer than
				// 100 keys. For example, 250 objects take passes of 100, 100 and 50; 200 objects
				// need a third, empty pass.
				do
				{
					TaskExtensions.PerformWithRetry(() =>
					{
						ListObjectsV2Response listRes = m_Client.ListObjectsV2Async(listReq).Result;

						// The request object is reused, so keys from the folder-object delete or
						// an earlier pass must be cleared.
						delReq.Objects.Clear();

						foreach (S3Object obj in listRes.S3Objects)
							delReq.AddKey(obj.Key);

						if (delReq.Objects.Count > 0)
							m_Client.DeleteObjectsAsync(delReq).Wait();

						if (listRes.S3Objects.Count < listReq.MaxKeys)
							bDone = true;
					},
					m_RetryOptions);
				}
				while (!bDone);
			}

			//---------------------------------------------------------------------------------------------------------
			protected byte[] ReadObject(string keyName, bool bRetry = true)
			{
				// With bRetry false, a single attempt is made, nothing is logged, and any
				// exception reaches the caller. ReadFileBlock relies on this for its speculative
				// read.
				byte[]? data = null;

				GetObjectRequest getReq = new GetObjectRequest();

				getReq.BucketName = m_BucketName;
				getReq.Key = keyName;

				GetObjectResponse? getResponse = null;

				Action readObject = () =>
				{
					try
					{
						getResponse = m_Client.GetObjectAsync(getReq).Result;
					}
					catch (Exception e)
					{
						if (bRetry)
							log.ErrorFormat("Failed to get S3 object having key \"{0}\"", getReq.Key);
						throw e;
					}

					using(Stream stream = getResponse.ResponseStream)
					{
						// The buffer is sized from the response stream's length, and the loop
						// keeps reading until it is full. A zero-length read before then throws
						// IOException, which the retry wrapper treats as a failed try.
						data = new byte[stream.Length];

						int nPos = 0;
						int nLen = data.Length;

						while (nLen > 0)
						{
							int nReadLen = stream.Read(data, nPos, nLen);

							if (nReadLen == 0)
								throw new IOException("Unable to read the object data!");

							nPos += nReadLen;
							nLen -= nReadLen;
						}
					}
				};

				if (bRetry)
					TaskExtensions.PerformWithRetry(readObject, m_RetryOptions);
				else
					readObject();

				return(data);
			}

			//---------------------------------------------------------------------------------------------------------
			protected void WriteObject(string keyName, byte[] buffer, int offset, int count)
			{
				if (offset < 0 || offset > buffer.Length)
					throw new ArgumentOutOfRangeException("offset");
				if (count < 0 || offset + count > buffer.Length)
					throw new ArgumentOutOfRangeException("count");

				using(MemoryStream stream = new MemoryStream(buffer, offset, count))
				{
					PutObjectRequest putReq = new PutObjectRequest();

					// The stream stays open across retries, and its position is reset to 0 before
					// each attempt so that every try uploads the whole segment.
					putReq.AutoCloseStream = false;
					putReq.BucketName = m_BucketName;
					putReq.Key = keyName;
					putReq.InputStream = stream;

					TaskExtensions.PerformWithRetry(() =>
					{
						putReq.InputStream.Position = 0;

						PutObjectResponse putResponse = m_Client.PutObjectAsync(putReq).Result;
					},
					m_RetryOptions);
				}
			}

			//---------------------------------------------------------------------------------------------------------
			protected string MakeS3KeyFromPath(string virtualPath)
			{
				// Rooted paths are rejected because Path.Combine would discard the root prefix.
				// For example, root "pub\" and path "docs\a.txt" give the key "pub/docs/a.txt".
				if (Path.IsPathRooted(virtualPath))
					throw DebugHelp.NEW_EXCEPTION("Virtual paths must be relative!");

				return(Path.Combine(m_RootPath, virtualPath).Replace(m_DirSeparators[0], '/'));
			}

			//---------------------------------------------------------------------------------------------------------
			protected string MakePathFromS3Key(string key)
			{
				string path = key.Replace('/', m_DirSeparators[0]);

				// This is the inverse of MakeS3KeyFromPath. A key outside the root throws;
				// otherwise the root is removed, so "pub/docs/" becomes "docs\".
				if (!path.StartsWith(m_RootPath, StringComparison.OrdinalIgnoreCase))
					throw DebugHelp.NEW_EXCEPTION("Could not determine relative path for key \"{0}\"!", key);

				return(path.Substring(m_RootPath.Length));
			}

			//---------------------------------------------------------------------------------------------------------
			protected static string MakeFileBlockPath(string virtualFilePath, long position)
			{
				// For example, "file.bin" at position 262144 gives
				// "file.bin\B0000000000040000.blk". Zero-padded hex keeps block keys in position
				// order when listed.
				return(Path.Combine(virtualFilePath, "B" + position.ToString("X16", CultureInfo.InvariantCulture) + ".blk"));
			}

			//---------------------------------------------------------------------------------------------------------
			const int MaxFileReadSize = 256 * 1024;

			/// <summary>
			/// The platform separator comes first. It is the one appended to the root and replaced
			/// with '/' in keys.
			/// </summary>
			protected static char[] m_DirSeparators = new char[]
			{
				Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar
			};
		}

		//-------------------------------------------------------------------------------------------------------------
		public class Configuration
		{
			public string AccessKeyId
			{
				get; set;
			}
			public string SecretAccessKey
			{
				get; set;
			}
			public string Region
			{
				get; set;
			}
			public string BucketName
			{
				get; set;
			}
			public string RootPath
			{
				get; set;
			}

			public Configuration()
			{
			}
			/// <summary>
			/// Parses the XML text into a temporary Configuration and copies its values into this
			/// instance.
			/// </summary>
			public Configuration(string location)
			{
				// Populate home-grown properties
				Configuration cfg = XElement.Parse(location).ToObject<Configuration>();

				AccessKeyId = cfg.AccessKeyId;
				SecretAccessKey = cfg.SecretAccessKey;
				Region = cfg.Region;
				BucketName = cfg.BucketName;
				RootPath = cfg.RootPath;
				AccessKeyId = cfg.AccessKeyId;
				SecretAccessKey = cfg.SecretAccessKey;
				BucketName = cfg.BucketName;
				RootPath = cfg.RootPath;
			}

			/// <summary>
			/// Serializes the settings back to XML, in the form the string constructor accepts.
			/// </summary>
			public override string ToString()
			{
				return(this.ToXElement().ToString());
			}
		}

		/// <summary>
		/// Shared by the nested ObjectService, both for retry error reports and for failures to
		/// read objects.
		/// </summary>
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
