/*
 * Downloads a file from the PPT service. RestSharp only assembles the URL with act, fid, usr and
 * pwd as query values, and the bytes are fetched with WebClient. Each call logs the URL with pwd
 * masked, the byte count and an MD5 fingerprint of the file.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Logging;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SelroTia.Apps.Implementations
{
	public class PptApp : IPptApp
	{
		private readonly ILogger _logger;

		private string AppName => "PptApp";

		private EventId EventId => new EventId(Common.StableHash.GetStableHashCode(AppName), AppName);

		public PptApp(ILogger<PptApp> logger)
		{
			_logger = logger;
		}

		public async Task<byte[]> DownloadFile(string url, string act, string usr, string pwd, string fileName, IDictionary<string, object> logContext)
		{
			var statusCode = -1;
			var file = (byte[])null;

			// For a GET request these parameters become query string values in the URI built
			// below.
			var request = new RestRequest(Method.GET)
				.AddParameter("act", act)
				.AddParameter("fid", fileName)
				.AddParameter("usr", usr)
				.AddParameter("pwd", pwd);
			var client = new RestClient(url);

			try
			{
				using (var wc = new WebClient())
				{
					// WebClient reports non-success statuses as WebException, so such failures
					// leave the try block as exceptions. No timeout is set here, so the WebClient
					// default applies.
					file = await wc.DownloadDataTaskAsync(client.BuildUri(request));
				}
				if (file == null)
				{
					throw new Exception(string.Format("PPT service {0} returned empty file", url));
				}
				return file;
			}
			finally
			{
				// The regex masks only the pwd value, leaving the other query values visible in
				// the log.
				using (_logger.BeginScope(logContext.Append(
					new Dictionary<string, object>
					{
						{ "url", Regex.Replace(client.BuildUri(request).ToString(), "([?&]pwd=)[^&]*", "$1***") },
						{ "response_statusCode", statusCode },
						{ "response_body", $"FILE, LENGTH: {file?.Length ?? 0}, MD5: {(file == null ? "-" : BitConverter.ToString(new MD5CryptoServiceProvider().ComputeHash(file)))}" }
					})))
				{
					_logger.LogInformation(EventId, $"Sent to PPT: {fileName}");
				}
			}
		}
	}
}
