/*
 * Declares sending an XML payload with a SOAP action to a url.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IAsurApp
    {
        Task Send(string url, string soapAction, string xml, IDictionary<string, object> logContext);
    }
}
