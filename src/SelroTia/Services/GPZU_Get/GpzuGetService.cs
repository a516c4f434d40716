/*
 * Base for GPZU "get" services that fetch a document by number and view through IGpzuApp and
 * return it as XML. A request is accepted only when its query has both "number" and "docview". The
 * number is stored on the record, and the fetch uses the endpoint, timeout, anonymous credentials
 * and the Act from a GpzuGetServiceConfig. Subclasses supply only that config through the Config
 * property.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common;
using SelroTia.Apps;
using SelroTia.Apps.Interfaces;
using SelroTia.Services.StandardGet;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using RawRabbit;
using Storage.Mongo;
using Microsoft.Extensions.Caching.Memory;

namespace SelroTia.Services.GPZU_Get
{
    public abstract class GpzuGetService : StandardGetService
    {
        /// <summary>
        /// Set once in the constructor and used for every fetch.
        /// </summary>
        protected IGpzuApp _gpzuApp;

        public GpzuGetService(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage
            , ServiceXmlUrlResolver xmlResolver, IGpzuApp gpzuApp)
            : base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            _gpzuApp = gpzuApp;
        }

        /// <summary>
        /// Both keys are required. Their values are not checked here, so an empty value list would
        /// make the .First() calls below throw.
        /// </summary>
        protected override bool CheckService(ServiceRequest request)
        {
            return request.Query.ContainsKey("number") && request.Query.ContainsKey("docview");
        }

        protected override Document GetDocument(ServiceRequest request)
        {
            Document res = base.GetDocument(request);
            // A guard repeated from CheckService, so GetDocument can still run when CheckService
            // was not called first.
            if (request.Query.ContainsKey("number"))
                res.OuterDocumentNumber = request.Query["number"].First();
            return res;
        }

        protected override async Task<string> GetDocumentContent(ServiceRequest request)
        {
            // Config must be a GpzuGetServiceConfig for the Act to be read. The first value of
            // each query key is used, and any further values are ignored.
            FileDetail res = await _gpzuApp.GetDocument(Config.EndpointAddress, Config.ServiceTimeout
                , (Config as GpzuGetServiceConfig).Act
                , Config.AnonymousLogin, Config.AnonymousPassword
                , request.Query["number"].First()
                , request.Query["docview"].First(), request.LogContext);
            // A round trip through ASCII bytes turns every non-ASCII character in these header
            // values into '?', so only ASCII text leaves here.
            if (res?.ContentType != null)
                res.ContentType = Encoding.UTF8.GetString(Encoding.ASCII.GetBytes(res.ContentType));
            if (res?.ContentDisposition != null)
                res.ContentDisposition = Encoding.UTF8.GetString(Encoding.ASCII.GetBytes(res.ContentDisposition));
            // A null result from the app gives null content.
            return res?.GetXml(request.RequestType != "head");    //при запросе head контент не читаем (ContentLength - для SFTP проблемы из-за того, что он ленивый)
        }

        /// <summary>
        /// Ordinary responses pass their content through unchanged. For system events, result codes
        /// "003" and "004" return the plain result description, and every other code falls back to
        /// the base formatting.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
                return serviceResponse.Content;

            //Состояние пакета документов
            if (serviceResponse.ResultCode == "003" || serviceResponse.ResultCode == "004")
                return serviceResponse.ResultDescription;

            return base.GetResponseContent(serviceResponse);
        }
    }
}
