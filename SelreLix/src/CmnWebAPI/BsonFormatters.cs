using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace CmnWebAPI
{
	/// <summary>
	/// Reads request bodies of type application/bson with Json.NET, as the web API clients'
	/// BsonMediaTypeFormatter writes them. Dates are read as UTC.
	/// </summary>
	public class BsonInputFormatter : InputFormatter
	{
		public const string MEDIA_TYPE = "application/bson";

		public BsonInputFormatter()
		{
			SupportedMediaTypes.Add(MEDIA_TYPE);
		}

		public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
		{
			// The body is buffered first because BsonDataReader reads synchronously, which the
			// server does not allow on the request stream.
			MemoryStream buffer = new MemoryStream();
			await context.HttpContext.Request.Body.CopyToAsync(buffer);
			buffer.Position = 0;
			try
			{
				using(BsonDataReader reader = new BsonDataReader(buffer) { DateTimeKindHandling = DateTimeKind.Utc })
				{
					object model = JsonSerializer.CreateDefault().Deserialize(reader, context.ModelType);
					return await InputFormatterResult.SuccessAsync(model);
				}
			}
			catch(JsonException ex)
			{
				context.ModelState.TryAddModelException(context.ModelName, ex);
				return await InputFormatterResult.FailureAsync();
			}
		}
	}

	/// <summary>
	/// Writes replies as application/bson with Json.NET, which the web API clients'
	/// BsonMediaTypeFormatter reads. A null value is left to the no-content formatter (HTTP 204).
	/// Register it first: the clients send no Accept header, so the first formatter that can
	/// write a reply is the one used.
	/// </summary>
	public class BsonOutputFormatter : OutputFormatter
	{
		public BsonOutputFormatter()
		{
			SupportedMediaTypes.Add(BsonInputFormatter.MEDIA_TYPE);
		}

		public override bool CanWriteResult(OutputFormatterCanWriteContext context)
		{
			return context.Object != null && base.CanWriteResult(context);
		}

		public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
		{
			// Written to a buffer first because BsonDataWriter writes synchronously.
			MemoryStream buffer = new MemoryStream();
			using(BsonDataWriter writer = new BsonDataWriter(buffer) { DateTimeKindHandling = DateTimeKind.Utc })
			{
				JsonSerializer.CreateDefault().Serialize(writer, context.Object, context.ObjectType);
				writer.Flush();
				buffer.Position = 0;
				context.HttpContext.Response.ContentLength = buffer.Length;
				await buffer.CopyToAsync(context.HttpContext.Response.Body);
			}
		}
	}
}
