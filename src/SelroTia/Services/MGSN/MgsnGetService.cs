/*
 * Base for MGSN "get" services that fetch a document through IMgsnApp and return it as XML. Each
 * subclass fixes a numeric DocType, which is sent with every fetch. The request must carry
 * "number" and "docview", and "date" is optional. All three values are passed on as raw strings,
 * so parsing is left to IMgsnApp.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using SelroTia.Apps;
using SelroTia.Apps.Interfaces;
using SelroTia.Services.StandardGet;
using Microsoft.Extensions.Logging;
using Dal.PostgreSQL.Entity;
using RawRabbit;
using Storage.Mongo;
using Microsoft.Extensions.Caching.Memory;
using Dal.PostgreSQL;

namespace SelroTia.Services.MGSN
{
    public abstract class MgsnGetService : StandardGetService
    {
        protected IMgsnApp _mgsnApp;
        /// <summary>
        /// Supplied by each subclass and passed to IMgsnApp unchanged.
        /// </summary>
        protected abstract int DocType { get; }

        public MgsnGetService(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage
            , ServiceXmlUrlResolver xmlResolver, IMgsnApp mgsnApp)
            : base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            _mgsnApp = mgsnApp;
        }

        protected override bool CheckService(ServiceRequest request)
        {
            // Only "number" and "docview" are required, and "date" may be omitted.
            return request.Query.ContainsKey("number") && request.Query.ContainsKey("docview");
        }

        protected override Document GetDocument(ServiceRequest request)
        {
            Document res = base.GetDocument(request);
            if (request.Query.ContainsKey("number"))
                res.OuterDocumentNumber = request.Query["number"].First();
            return res;
        }

        protected override async Task<string> GetDocumentContent(ServiceRequest request)
        {
            FileDetail res = await _mgsnApp.GetDocument(Config.EndpointAddress, Config.ServiceTimeout, DocType
                , request.Query["number"].First()
                , request.Query["docview"].First()
                , request.Query.ContainsKey("date") ? request.Query["date"].First() : null
                , request.LogContext);
            // For "head" requests the content is not read, and a null result yields null.
            return res?.GetXml(request.RequestType != "head");    //при запросе head контент не читаем (ContentLength - для SFTP проблемы из-за того, что он ленивый)
        }
    }
}
