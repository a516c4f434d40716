/*
 * Shared base for services that download a file over HTTP GET. A subclass builds a RestSharp
 * request with its query parameters and timeout, then calls GetData, which returns the bytes along
 * with content type, disposition and length. Every call, whether it succeeds or fails, writes one
 * information log entry. That entry's scope holds the URL with its pwd value masked, the byte
 * count and an MD5 fingerprint of the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SelroTia.Exceptions;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace SelroTia.Apps.Implementations
{
	public abstract class BaseGetFileApp
	{
		protected readonly ILogger _logger;

		protected abstract string Name { get; }

		protected string AppName => GetType().Name;

		/// <summary>
		/// Derived from the runtime subclass name, so each subclass logs under its own fixed id.
		/// </summary>
		private EventId EventId => new EventId(Common.StableHash.GetStableHashCode(AppName), AppName);

		public BaseGetFileApp(ILogger logger)
		{
			_logger = logger;
		}

		protected async Task<FileDetail> GetData(string url, IRestRequest request, IDictionary<string, object> logContext)
		{
			var client = new RestClient(url);
			// Built before the try block so the finally block can log the URL even when the
			// request fails.
			var fullUrl = client.BuildUri(request);

			var fileDetail = new FileDetail();

			try
			{
				var response = await client.ExecuteGetTaskAsync(request);

				// Transport failures surface as the original exception; any status other than 200
				// becomes DocumentNotFoundException carrying the response body.
				if (response.ErrorException != null)
				{
					throw response.ErrorException;
				}

				if (response.StatusCode != HttpStatusCode.OK)
				{
					throw new DocumentNotFoundException(response.Content);
				}

				fileDetail.Content = response.RawBytes;
				fileDetail.ContentDisposition = response.Headers
					.Where(h => h.Name == "Content-Disposition")
					.Select(h => h.Value.ToString())
					.FirstOrDefault();
				fileDetail.ContentType = response.ContentType;
				// Prefers the header length; for example an unknown length of -1 with 512 received
				// bytes yields 512, and no content yields 0.
				fileDetail.ContentLength = response.ContentLength > 0 ? response.ContentLength : fileDetail.Content?.Length ?? 0;

				// Thrown after the fields are filled, so the log still reports length 0 and '-'
				// for the fingerprint.
				if (fileDetail.Content == null)
				{
					throw new Exception(string.Format("{0} service {1} returned empty file", Name, url));
				}

				return fileDetail;
			}
			finally
			{
				// Runs even when an exception escapes. The regex replaces only the value after
				// pwd=, so ?usr=a&pwd=abc&x=1 is logged as ?usr=a&pwd=***&x=1.
				using (_logger.BeginScope(logContext.Append(
					new Dictionary<string, object>
					{
						{ "url", Regex.Replace(fullUrl.ToString(), "([?&]pwd=)[^&]*", "$1***") },
						{ "response_body", $"FILE, LENGTH: {fileDetail?.ContentLength ?? 0}, MD5: {(fileDetail?.Content == null ? "-" : BitConverter.ToString(new MD5CryptoServiceProvider().ComputeHash(fileDetail.Content)))}" }
					})))
				{
					_logger.LogInformation(EventId, Name);
				}
			}
		}
	}
}
