// A stand-in for Amazon S3, used for tests and local runs only. No credentials or signatures are
// checked and every bucket exists. It answers the calls AmazonS3Publisher makes: ListObjectsV2
// (prefix, delimiter, max-keys), GetObject, PutObject (plain or aws-chunked body) and
// DeleteObjects, with path-style addressing (http://127.0.0.1:PORT/bucket/key). The AWS SDK is
// pointed at it with the environment variable AWS_ENDPOINT_URL_S3=http://127.0.0.1:PORT; with an IP
// address there the SDK (3.7) addresses buckets path-style.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace S3StandIn
{
	public sealed class S3Server : IDisposable
	{
		private static readonly XNamespace S3NS = "http://s3.amazonaws.com/doc/2006-03-01/";
		private readonly WebApplication m_App;
		private readonly FolderStore m_Store;

		/// <summary>The port listened on (the one picked when 0 was given).</summary>
		public int Port { get; private set; }

		/// <summary>http://127.0.0.1:PORT, the value for AWS_ENDPOINT_URL_S3.</summary>
		public string Url
		{
			get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture); }
		}

		/// <summary>Starts listening on 127.0.0.1:port (0 picks a free port); the buckets are folders of rootFolder.</summary>
		public static S3Server Start(int port, string rootFolder)
		{
			return new S3Server(port, rootFolder);
		}

		private S3Server(int port, string rootFolder)
		{
			m_Store = new FolderStore(rootFolder);
			var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
			builder.Logging.ClearProviders();
			builder.WebHost.ConfigureKestrel(options =>
			{
				options.Listen(IPAddress.Loopback, port);
				options.Limits.MaxRequestBodySize = null;
			});
			m_App = builder.Build();
			m_App.Run(HandleAsync);
			m_App.StartAsync().GetAwaiter().GetResult();
			string address = m_App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
			Port = new Uri(address).Port;
		}

		public void Dispose()
		{
			m_App.StopAsync().GetAwaiter().GetResult();
			((IDisposable)m_App).Dispose();
		}

		//-------------------------------------------------------------------------------------------------------------
		private async Task HandleAsync(HttpContext ctx)
		{
			ctx.Response.Headers["x-amz-request-id"] = Guid.NewGuid().ToString("N");
			try
			{
				GetBucketAndKey(ctx, out string bucket, out string key);
				var query = ctx.Request.Query;
				string method = ctx.Request.Method;
				// A HEAD request, a ListObjects version 1 call, bucket-level calls such as
				// creating a bucket and every other request fall through to 501 NotImplemented
				// here, whereas Amazon S3 serves them.
				if (bucket.Length == 0)
					await WriteError(ctx, 501, "NotImplemented", "Only bucket and object requests are supported.", "/");
				else if (method == "GET" && key.Length == 0 && query["list-type"] == "2")
					await ListObjectsV2(ctx, bucket);
				else if (method == "GET" && key.Length > 0)
					await GetObject(ctx, bucket, key);
				else if (method == "PUT" && key.Length > 0)
					await PutObject(ctx, bucket, key);
				else if (method == "POST" && key.Length == 0 && query.ContainsKey("delete"))
					await DeleteObjects(ctx, bucket);
				else
					await WriteError(ctx, 501, "NotImplemented", "The stand-in does not implement " + method + " " + ctx.Request.Path + ctx.Request.QueryString, "/" + bucket + "/" + key);
			}
			catch (Exception e)
			{
				// A malformed Delete body or a non-numeric max-keys throws and is answered 500
				// InternalError here, while S3 answers such requests with 400 (MalformedXML,
				// InvalidArgument).
				if (!ctx.Response.HasStarted)
					await WriteError(ctx, 500, "InternalError", e.Message, ctx.Request.Path);
			}
		}

		/// <summary>
		/// Path style: /bucket/key. The key comes from the raw request target, each %XX decoded once.
		/// </summary>
		private static void GetBucketAndKey(HttpContext ctx, out string bucket, out string key)
		{
			string target = ctx.Features.Get<IHttpRequestFeature>().RawTarget;
			int queryPos = target.IndexOf('?');
			string path = queryPos >= 0 ? target.Substring(0, queryPos) : target;
			path = path.StartsWith("/") ? path.Substring(1) : path;
			int slash = path.IndexOf('/');
			bucket = Uri.UnescapeDataString(slash >= 0 ? path.Substring(0, slash) : path);
			key = slash >= 0 ? Uri.UnescapeDataString(path.Substring(slash + 1)) : "";
		}

		//-------------------------------------------------------------------------------------------------------------
		private async Task GetObject(HttpContext ctx, string bucket, string key)
		{
			// A Range header is never read, so the whole object is always sent with status 200,
			// unlike S3, which answers a range request with 206 and only the requested bytes.
			byte[] data = m_Store.Read(bucket, key, out DateTime lastModified);
			if (data == null)
			{
				await WriteError(ctx, 404, "NoSuchKey", "The specified key does not exist.", "/" + bucket + "/" + key);
				return;
			}
			ctx.Response.StatusCode = 200;
			ctx.Response.ContentType = "application/octet-stream";
			ctx.Response.ContentLength = data.Length;
			ctx.Response.Headers["ETag"] = ETag(data);
			ctx.Response.Headers["Last-Modified"] = lastModified.ToString("R", CultureInfo.InvariantCulture);
			await ctx.Response.Body.WriteAsync(data, 0, data.Length);
		}

		private async Task PutObject(HttpContext ctx, string bucket, string key)
		{
			byte[] data = await ReadBody(ctx);
			m_Store.Write(bucket, key, data);
			ctx.Response.StatusCode = 200;
			ctx.Response.Headers["ETag"] = ETag(data);
			ctx.Response.ContentLength = 0;
		}

		private async Task DeleteObjects(HttpContext ctx, string bucket)
		{
			XElement request = XElement.Parse(Encoding.UTF8.GetString(await ReadBody(ctx)));
			bool bQuiet = request.Elements().Any(e => e.Name.LocalName == "Quiet" && e.Value.Trim() == "true");
			var result = new XElement(S3NS + "DeleteResult");
			foreach (XElement obj in request.Elements().Where(e => e.Name.LocalName == "Object"))
			{
				string key = obj.Elements().First(e => e.Name.LocalName == "Key").Value;
				m_Store.Delete(bucket, key);
				if (!bQuiet)
					result.Add(new XElement(S3NS + "Deleted", new XElement(S3NS + "Key", key)));
			}
			await WriteXml(ctx, 200, result);
		}

		/// <summary>
		/// Keys and common prefixes are counted together against max-keys (at most 1000).
		/// </summary>
		private async Task ListObjectsV2(HttpContext ctx, string bucket)
		{
			// continuation-token and start-after are not read, so every call lists from the first
			// key, and a truncated result carries no NextContinuationToken, unlike S3, which
			// returns one and resumes from it on the next call.
			var query = ctx.Request.Query;
			string prefix = query["prefix"].FirstOrDefault() ?? "";
			string delimiter = query["delimiter"].FirstOrDefault() ?? "";
			bool bUrlEncode = query["encoding-type"] == "url";
			int maxKeys = 1000;
			if (query.ContainsKey("max-keys"))
				maxKeys = Math.Min(1000, int.Parse(query["max-keys"], CultureInfo.InvariantCulture));

			Func<string, string> enc = s => bUrlEncode ? Uri.EscapeDataString(s) : s;
			var contents = new List<XElement>();
			var prefixes = new List<XElement>();
			string lastPrefix = null;
			bool bTruncated = false;
			int count = 0;
			foreach (FolderStore.ObjectEntry entry in m_Store.List(bucket, prefix))
			{
				string commonPrefix = null;
				if (delimiter.Length > 0)
				{
					int pos = entry.Key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
					if (pos >= 0)
						commonPrefix = entry.Key.Substring(0, pos + delimiter.Length);
				}
				if (commonPrefix != null && commonPrefix == lastPrefix)
					continue;
				if (count == maxKeys)
				{
					bTruncated = true;
					break;
				}
				++count;
				if (commonPrefix != null)
				{
					prefixes.Add(new XElement(S3NS + "CommonPrefixes", new XElement(S3NS + "Prefix", enc(commonPrefix))));
					lastPrefix = commonPrefix;
				}
				else
				{
					contents.Add(new XElement(S3NS + "Contents",
						new XElement(S3NS + "Key", enc(entry.Key)),
						new XElement(S3NS + "LastModified", entry.LastModifiedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)),
						new XElement(S3NS + "Size", entry.Size),
						new XElement(S3NS + "StorageClass", "STANDARD")));
				}
			}

			var result = new XElement(S3NS + "ListBucketResult",
				new XElement(S3NS + "Name", bucket),
				new XElement(S3NS + "Prefix", enc(prefix)),
				delimiter.Length > 0 ? new XElement(S3NS + "Delimiter", enc(delimiter)) : null,
				new XElement(S3NS + "MaxKeys", maxKeys),
				bUrlEncode ? new XElement(S3NS + "EncodingType", "url") : null,
				new XElement(S3NS + "KeyCount", count),
				new XElement(S3NS + "IsTruncated", bTruncated ? "true" : "false"),
				contents,
				prefixes);
			await WriteXml(ctx, 200, result);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The body as sent, or decoded from aws-chunked ("hex-size;chunk-signature=...\r\n" data "\r\n" ...,
		/// ended by a zero-size chunk and optional trailers) when the SDK streams a signed payload.
		/// </summary>
		private static async Task<byte[]> ReadBody(HttpContext ctx)
		{
			var buffer = new MemoryStream();
			await ctx.Request.Body.CopyToAsync(buffer);
			byte[] body = buffer.ToArray();
			string contentSha = ctx.Request.Headers["x-amz-content-sha256"].FirstOrDefault() ?? "";
			string contentEncoding = ctx.Request.Headers["Content-Encoding"].FirstOrDefault() ?? "";
			if (contentSha.StartsWith("STREAMING-", StringComparison.Ordinal) || contentEncoding.Contains("aws-chunked"))
				body = DecodeAwsChunked(body);
			return body;
		}

		private static byte[] DecodeAwsChunked(byte[] body)
		{
			var output = new MemoryStream();
			int pos = 0;
			while (pos < body.Length)
			{
				int lineEnd = IndexOfCrLf(body, pos);
				if (lineEnd < 0)
					throw new InvalidDataException("aws-chunked body: chunk header without CRLF");
				string header = Encoding.ASCII.GetString(body, pos, lineEnd - pos);
				int semi = header.IndexOf(';');
				int size = int.Parse(semi >= 0 ? header.Substring(0, semi) : header, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				pos = lineEnd + 2;
				if (size == 0)
					break;  // trailers (checksums) follow; they are not checked
				if (pos + size > body.Length)
					throw new InvalidDataException("aws-chunked body: chunk longer than the body");
				output.Write(body, pos, size);
				pos += size + 2;
			}
			return output.ToArray();
		}

		private static int IndexOfCrLf(byte[] data, int start)
		{
			for (int i = start; i + 1 < data.Length; ++i)
			{
				if (data[i] == '\r' && data[i + 1] == '\n')
					return i;
			}
			return -1;
		}

		private static string ETag(byte[] data)
		{
			return "\"" + Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant() + "\"";
		}

		private static Task WriteError(HttpContext ctx, int status, string code, string message, string resource)
		{
			var error = new XElement("Error",
				new XElement("Code", code),
				new XElement("Message", message),
				new XElement("Resource", resource),
				new XElement("RequestId", ctx.Response.Headers["x-amz-request-id"].ToString()));
			return WriteXml(ctx, status, error);
		}

		private static async Task WriteXml(HttpContext ctx, int status, XElement element)
		{
			byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + element.ToString(SaveOptions.DisableFormatting));
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/xml";
			ctx.Response.ContentLength = data.Length;
			await ctx.Response.Body.WriteAsync(data, 0, data.Length);
		}
	}
}
