/*
 * Declares the remote XML operations that SigningApp implements: verification returning a boolean,
 * signing with sign ids, PEM signing, and digest retrieval as text. Each one takes a request id, a
 * service url, the xml and a log context.
 */
using System.Collections.Generic;
using System.Runtime;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace SelroTia.Apps.Interfaces
{
    public interface ISigningApp
    {
        Task<bool> VerifyXml(string requestId, string url, string xml, IDictionary<string, object> logContext);
        Task<string> SignXml(string requestId, string url, string xml, string[] signIds, IDictionary<string, object> logContext);
        Task<string> CreatePemSign(string requestId, string url, string xml, IDictionary<string, object> logContext);
        Task<string> GetDigestBase64(string requestId, string url, string xml, IDictionary<string, object> logContext);
    }
}
