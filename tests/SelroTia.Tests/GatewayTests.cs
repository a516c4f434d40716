/*
 * Exercises the running gateway over HTTP. Envelope wraps a body and a login and password into a
 * SOAP envelope. Post sends that envelope to soap/{service} on the shared Client and parses the
 * reply as XML. Value reads one element out of the reply. The other test classes import these
 * helpers statically, so every SOAP test depends on how they behave.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using SelroTia.Services;
using Xunit;

namespace SelroTia.Tests
{
    /// <summary>
    /// Calls to the running gateway (run.sh starts it with its hosts)
    /// </summary>
    public class GatewayTests
    {
        /// <summary>
        /// One client serves every test. Relative paths such as soap/X resolve against
        /// Hosts.Gateway.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Hosts.Gateway) };

        /// <summary>
        /// Login, password and body are spliced in as plain text with no escaping. The caller must
        /// therefore pass a well-formed body and credentials that contain no markup characters.
        /// </summary>
        public static string Envelope(string login, string password, string body) =>
            @"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:o=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"">"
            + $"<s:Header><o:Security><o:UsernameToken><o:Username>{login}</o:Username><o:Password>{password}</o:Password></o:UsernameToken></o:Security></s:Header>"
            + $"<s:Body>{body}</s:Body></s:Envelope>";

        /// <summary>
        /// A null soapAction leaves the SOAPAction header off; any other value is sent wrapped in
        /// quotes. The reply is parsed whatever its status code, so an answer that is not XML
        /// throws XmlException here rather than failing an assertion.
        /// </summary>
        public static async Task<XDocument> Post(string service, string soapAction, string envelope)
        {
            var content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            if (soapAction != null)
                content.Headers.Add("SOAPAction", $"\"{soapAction}\"");
            var response = await Client.PostAsync($"soap/{service}", content);
            return XDocument.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Matches on local name only, so namespaces are ignored and the first matching element in
        /// document order wins. Returns null when no element has that name.
        /// </summary>
        public static string Value(XDocument answer, string localName) =>
            answer.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

        [Fact]
        public async Task UnknownServiceAnswersSoapFault()
        {
            var answer = await Post("NoSuchService", "publishData", Envelope("producer", "producer", "<a/>"));
            Assert.Equal("Service with name NoSuchService not found", Value(answer, "faultstring"));
        }

        [Fact]
        public async Task WrongPasswordAnswersUnauthorized()
        {
            var answer = await Post("S_001_007_01", "publishData", Envelope("producer", "wrong", "<a/>"));
            // "002" is the code for refused credentials, and it comes back inside a SOAP answer
            // that Post can parse.
            Assert.Equal("002", Value(answer, "resultCode"));
        }

        [Fact]
        public async Task ErrorPageOfAFailingRequestReachesTheClient()
        {
            // ASUR_In_001 fails on a body that is no SOAP envelope; the Development error page answers it
            var response = await Client.PostAsync("soap/ASUR_In_001", new StringContent("<a/>", Encoding.UTF8, "text/xml"));
            // This call bypasses Post and reads the body as text, because the error page is not a
            // SOAP answer. The test checks the status code and the exception name instead.
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("NullReferenceException", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task EveryServiceIsLoaded()
        {
            // Every concrete IService type in the services assembly must be routable under its
            // class name. Requiring more than 130 guards against reflection finding almost
            // nothing.
            var services = typeof(ServiceContainer).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(IService).IsAssignableFrom(t)).ToList();
            Assert.True(services.Count > 130);
            foreach (var service in services)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"soap/{service.Name}");
                // The test only checks that the not-found text is absent. Any other answer to
                // "nobody:none", including a refusal, therefore counts as loaded.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("nobody:none")));
                var response = await Client.SendAsync(request);
                Assert.NotEqual($"Service with name {service.Name} not found", await response.Content.ReadAsStringAsync());
            }
        }
    }
}
