/*
 * ServiceResponse holds the outcome a handler returns, and its static presets supply the usual
 * result codes. Each preset getter builds a new instance, so callers can change one without
 * affecting the others. The extension methods set one field in place and return the same object so
 * calls can be chained. In ServiceBase.GetResponseContent, IsSystemEvent and ResultCode decide the
 * body.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace SelroTia.Services
{
    public class ServiceResponse
    {
        public string RequestId { get; set; }
        public string ResultCode { get; set; }
        public string ResultDescription { get; set; }
        public bool IsSystemEvent { get; set; }
        public bool IsEmptyResponse { get; set; }
        public int? HttpCode { get; set; }
        public string Content { get; set; }
        public bool IsFile { get; set; }
        public IDictionary<string, object> LogContext { get; set; }

        public string FaultCode { get; set; }
        public string FaultDescription { get; set; }

        /// <summary>
        /// Not a system event, so Content is sent as the body.
        /// </summary>
        public static ServiceResponse Ok => new ServiceResponse
        {
            ResultCode = "000"
        };

        /// <summary>
        /// Code "002" with IsSystemEvent set yields a notification body rather than a fault.
        /// </summary>
        public static ServiceResponse Unauthorized => new ServiceResponse
        {
            ResultCode = "002",
            IsSystemEvent = true
        };

        /// <summary>
        /// Code "003" leads to a fault body, and HttpCode is set to 500, which GetResponseCode
        /// returns by default.
        /// </summary>
        public static ServiceResponse SystemError => new ServiceResponse
        {
            ResultCode = "003",
            IsSystemEvent = true,
            HttpCode = StatusCodes.Status500InternalServerError
        };        
        /// <summary>
        /// Shares code "003" with SystemError but leaves HttpCode null.
        /// </summary>
        public static ServiceResponse InvalidRequest => new ServiceResponse
        {
            ResultCode = "003",
            IsSystemEvent = true
        };

        /// <summary>
        /// Codes "004" and "005" both lead to a fault, with the preset description used as
        /// faultstring when FaultDescription is unset.
        /// </summary>
        public static ServiceResponse DocumentNotFound => new ServiceResponse
        {
            ResultCode = "004",
            IsSystemEvent = true,
            ResultDescription = "Документы не найдены"
        };

        public static ServiceResponse DocumentProcessing => new ServiceResponse
        {
            ResultCode = "005",
            IsSystemEvent = true,
            ResultDescription = "Документ в обработке"
        };
    }

    /// <summary>
    /// Each method changes the given instance and returns it, so a preset can be chained, for
    /// example Ok.WithContent(xml).WithRequestId(id).
    /// </summary>
    public static class ServiceResponseExtensions
    {
        public static ServiceResponse WithLogContext(this ServiceResponse response, IDictionary<string, object> logContext)
        {
            response.LogContext = logContext;
            return response;
        }

        public static ServiceResponse WithContent(this ServiceResponse response, string content)
        {
            response.Content = content;
            return response;
        }

        public static ServiceResponse WithRequestId(this ServiceResponse response, string requestId)
        {
            response.RequestId = requestId;
            return response;
        }

        public static ServiceResponse WithDescription(this ServiceResponse response, string description)
        {
            response.ResultDescription = description;
            return response;
        }

        public static ServiceResponse AsSystemEvent(this ServiceResponse response)
        {
            response.IsSystemEvent = true;
            return response;
        }

        public static ServiceResponse AsEmptyResponse(this ServiceResponse response)
        {
            response.IsEmptyResponse = true;
            return response;
        }

        public static ServiceResponse AsFile(this ServiceResponse response)
        {
            response.IsFile = true;
            return response;
        }

        public static ServiceResponse WithHttpCode(this ServiceResponse response, int code)
        {
            response.HttpCode = code;
            return response;
        }

        public static ServiceResponse WithFaultCode(this ServiceResponse response, string faultCode)
        {
            response.FaultCode = faultCode;
            return response;
        }

        public static ServiceResponse WithFaultDescription(this ServiceResponse response, string faultDescription)
        {
            response.FaultDescription = faultDescription;
            return response;
        }
    }
}
