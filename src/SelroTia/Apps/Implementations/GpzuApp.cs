/*
 * Downloads a document from the Gpzu service by passing the action, credentials and two free
 * parameters as query string values to the shared GetData download.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Logging;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Implementations
{
	public class GpzuApp : BaseGetFileApp, IGpzuApp
	{
		protected override string Name
		{
			get
			{
				return "Gpzu";
			}
		}

		public GpzuApp(ILogger<MgeApp> logger) : base(logger)
		{
		}

		public async Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, string act, string user, string password, string param1, string param2, IDictionary<string, object> logContext)
		{
			// The password goes in the query string as pwd. The base class masks it in the log
			// only under that exact name, so renaming the parameter would expose the value.
			var request = new RestRequest()
				.AddQueryParameter("act", act)
				.AddQueryParameter("usr", user)
				.AddQueryParameter("pwd", password)
				.AddQueryParameter("param1", param1)
				.AddQueryParameter("param2", param2);
			request.Timeout = (int)requestTimeout.TotalMilliseconds;

			var data = await GetData(url, request, logContext);

			return data;
		}
	}
}
