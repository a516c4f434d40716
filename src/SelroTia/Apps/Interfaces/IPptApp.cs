/*
 * Declares downloading a named file as bytes using an act and credentials.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IPptApp
    {
        Task<byte[]> DownloadFile(
            string url,
            string act,
            string usr,
            string pwd,
            string fileName,
            IDictionary<string, object> logContext);
    }
}
