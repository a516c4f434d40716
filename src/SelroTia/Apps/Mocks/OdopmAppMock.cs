/*
 * Answers the three dictionary and catalog calls with fixed values and never uses url,
 * credentials, timeout, request body or log context. GetDictionary and SendCatalog return constant
 * SOAP envelopes, so callers that parse them get the same result each time.
 * GetIdByNameFromDictionary echoes its input. The calls share no state and can run in any order.
 */
using SelroTia.Apps.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Mocks
{
    public class OdopmAppMock : IOdopmApp
    {
        /// <summary>
        /// The envelope's getDictItemResponse holds an empty ehdDictionaryItems element, so a
        /// parser reading it finds no dictionary items.
        /// </summary>
        public Task<string> GetDictionary(string url, string userName, string password, TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext)
        {
            return Task.FromResult(
                "<?xml version='1.0' encoding='UTF-8'?>\r\n" +
                "<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">\r\n" +
                "\t<S:Body>\r\n" +
                "\t\t<ns2:getDictItemResponse xmlns:ns2=\"http://ehd.mos.com/\">\r\n" +
                "\t\t\t<ns2:ehdDictionaryItems/>\r\n" +
                "\t\t</ns2:getDictItemResponse>\r\n" +
                "\t</S:Body>\r\n" +
                "</S:Envelope>");
        }

        /// <summary>
        /// The response lists two setDataResponse entries, both with status 1 and the same
        /// global_id and system_object_id. One has action save; the other has action subscribe and
        /// a detail_message marked xsi:nil.
        /// </summary>
        public Task<string> SendCatalog(string url, string userName, string password, TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext)
        {
            return Task.FromResult(
                "<soapenv:Envelope xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n" +
                "  <soapenv:Body>\r\n" +
                "    <ns2:setDataInResponse xmlns:ns2=\"http://ehd.mos.com/\">\r\n" +
                "      <ns2:setDataResponse>\r\n" +
                "        <ns2:status>1</ns2:status>\r\n" +
                "        <ns2:message>Успешно</ns2:message>\r\n" +
                "        <ns2:detail_message>Успешно</ns2:detail_message>\r\n" +
                "        <ns2:global_id>0000000</ns2:global_id>\r\n" +
                "        <ns2:system_object_id>000000</ns2:system_object_id>\r\n" +
                "        <ns2:action>save</ns2:action>\r\n" +
                "      </ns2:setDataResponse>\r\n" +
                "\t  <ns2:setDataResponse>\r\n" +
                "\t\t<ns2:status>1</ns2:status>\r\n" +
                "\t\t<ns2:message>Данные подписаны</ns2:message>\r\n" +
                "\t\t<ns2:detail_message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:nil=\"true\"/>\r\n" +
                "\t\t<ns2:global_id>0000000</ns2:global_id>\r\n" +
                "\t\t<ns2:system_object_id>000000</ns2:system_object_id>\r\n" +
                "\t\t<ns2:action>subscribe</ns2:action>\r\n" +
                "\t  </ns2:setDataResponse>\r\n" +
                "    </ns2:setDataInResponse>\r\n" +
                "  </soapenv:Body>\r\n" +
                "</soapenv:Envelope>");
        }

        /// <summary>
        /// The name is returned unchanged as its own id, null included, so a lookup never fails and
        /// never maps to a different value.
        /// </summary>
        public Task<string> GetIdByNameFromDictionary(string dictionary, string name)
        {
            return Task.FromResult(name);
        }
    }
}
