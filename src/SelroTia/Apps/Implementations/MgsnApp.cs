/*
 * Fetches a document from the Mgsn service through the shared GET download, sending document type,
 * number, view and date as query parameters.
 */
using SelroTia.Apps.Interfaces;
using SelroTia.Exceptions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Implementations
{
	public class MgsnApp : BaseGetFileApp, IMgsnApp
	{
		protected override string Name
		{
			get
			{
				return "Mgsn";
			}
		}

		public MgsnApp(ILogger<MgeApp> logger) : base(logger)
		{
		}

		public async Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, int docType, string number, string docView, string date, IDictionary<string, object> logContext)
		{
			// Unlike MgeApp, DocType comes from the caller and the date is passed through as an
			// already formatted string, so its format is up to the caller.
			var request = new RestRequest()
				.AddParameter("DocType", docType, ParameterType.QueryString)
				.AddParameter("Number", number, ParameterType.QueryString)
				.AddParameter("DocView", docView, ParameterType.QueryString)
				.AddParameter("Date", date, ParameterType.QueryString);
			request.Timeout = (int)requestTimeout.TotalMilliseconds;

			var data = await GetData(url, request, logContext);

			return data;
		}
	}
}
