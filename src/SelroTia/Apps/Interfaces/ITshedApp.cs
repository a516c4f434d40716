/*
 * Declares posting a view request with credentials, timeout, document number, date and view,
 * returning the service's reply body.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Interfaces
{
    public interface ITshedApp
    {
        Task<string> SendView(string url, string userName, string password, TimeSpan requestTimeout, string number, DateTime date, int docView, string requestBody, IDictionary<string, object> logContext);
    }
}
