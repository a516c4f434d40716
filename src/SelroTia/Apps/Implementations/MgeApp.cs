/*
 * Fetches a document from the Mge service with a GET whose query carries a fixed DocType of 1, the
 * number, the view and an optional date, leaving download and logging to BaseGetFileApp.
 */
using SelroTia.Apps.Interfaces;
using SelroTia.Exceptions;
using Microsoft.Extensions.Logging;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Implementations
{
	public class MgeApp : BaseGetFileApp, IMgeApp
	{
		protected override string Name
		{
			get
			{
				return "Mge";
			}
		}

		public MgeApp(ILogger<MgeApp> logger) : base(logger)
		{
		}

		public async Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, string number, DateTime? date, int docView, IDictionary<string, object> logContext)
		{
			// Date is sent as year-month-day, a literal T, then 24-hour time to the second, with
			// no fraction or offset.
			var request = new RestRequest()
				.AddParameter("DocType", 1, ParameterType.QueryString)
				.AddParameter("Number", number, ParameterType.QueryString)
				.AddParameter("DocView", docView, ParameterType.QueryString)
				.AddParameter("Date", date.HasValue ? date.Value.ToString("yyyy-MM-ddTHH:mm:ss") : null, ParameterType.QueryString);
			request.Timeout = (int)requestTimeout.TotalMilliseconds;

			var data = await GetData(url, request, logContext);

			return data;
		}
	}
}
