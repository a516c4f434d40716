/*
 * Outbound service that returns a TitleStoPackageOut package for the supplier named in
 * SupplierServiceName. GetDocumentResponse hands the whole content and the ConfirmUID to
 * ReplaceRootElement. System-event result codes are adjusted in place before rendering, rather
 * than answered with a fault as in the U_007 outbound services.
 */
using SelroTia.Services.StandardInOut;
using RawRabbit;
using RawRabbit.Exceptions;
using System.Net;
using Common;
using Dal.PostgreSQL.Entity;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using System;
using Microsoft.AspNetCore.StaticFiles;

namespace SelroTia.Services.U_014
{
    public class U_014_311_OUT : StandardOutService
    {
        public override string SupplierServiceName => "U_014_310_IN";

        public U_014_311_OUT(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_014_311_OUT> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        /// <summary>
        /// Reads the request ID with the confirmation namespace, the same one used for notification
        /// replies below.
        /// </summary>
        protected override string GetConfirmationRequestId(string content)
        {
            return GetConfirmationRequestId(content, "http://bus.ugd.mos.ru/000/Confirmation/v1.0");
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            return ReplaceRootElement(content, "http://bus.ugd.mos.ru/014/TitleStoPackageOut/v2.0", "TitleStoPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if(!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);

            // The 003 and 004 branches only change the response. A 003 caused by an unknown
            // requestID gets a fixed description, and 004 is marked HTTP 500. Neither code is 000
            // or 002, so both reach the base rendering at the end.
            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
                serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
            else if (serviceResponse.ResultCode == "004")
                serviceResponse.WithHttpCode((int)HttpStatusCode.InternalServerError);

            // Only 000 and 002 get the notification response in the confirmation namespace,
            // wrapped in SOAP.
            if (serviceResponse.ResultCode == "000" || serviceResponse.ResultCode == "002")
                return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://bus.ugd.mos.ru/000/Confirmation/v1.0"));

            return base.GetResponseContent(serviceResponse);
        }
    }
}
