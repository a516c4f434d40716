/*
 * Calls StandardGet services by HTTP GET with Basic credentials. It checks both the answer and,
 * through WaitForDocument, the Document row each request leaves in PostgreSQL. Failures come back
 * as status 500 with an XML body whose BLOB element holds the message in hex, which ErrorText
 * decodes as UTF-8. WaitForDocument is also used by MkaTests.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Npgsql;
using Xunit;

namespace SelroTia.Tests
{
    /// <summary>
    /// Files fetched by HTTP GET through the StandardGet services (outside systems mocked)
    /// </summary>
    public class StandardGetTests
    {
        /// <summary>
        /// This is a separate client with the same base address as the one in GatewayTests.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Hosts.Gateway) };

        /// <summary>
        /// The login is always producer and only the password varies, so a wrong password can be
        /// tried.
        /// </summary>
        public static Task<HttpResponseMessage> Get(string service, string query, string password = "producer")
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"soap/{service}?{query}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"producer:{password}")));
            return Client.SendAsync(request);
        }

        /// <summary>
        /// The text of the error answer of a StandardGet service
        /// </summary>
        private static async Task<string> ErrorText(HttpResponseMessage response) =>
            Encoding.UTF8.GetString(Convert.FromHexString(XElement.Parse(await response.Content.ReadAsStringAsync()).Element("BLOB").Value));

        /// <summary>
        /// Polls PostgreSQL for the Document row the asynchronous step records, null after a while
        /// </summary>
        public static async Task<object> WaitForDocument(string sql, string value)
        {
            // A single connection serves every try, and the statement must take its parameter as
            // @value.
            using (var connection = new NpgsqlConnection(Hosts.PostgreSql))
            {
                connection.Open();
                // Runs up to 50 queries 100 ms apart, about five seconds. The first non-null
                // scalar is returned, and null after the last try.
                for (var i = 0; i < 50; i++)
                {
                    using (var command = new NpgsqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("value", value);
                        var result = await command.ExecuteScalarAsync();
                        if (result != null)
                            return result;
                    }
                    await Task.Delay(100);
                }
            }
            return null;
        }

        [Fact]
        public async Task GetAnswersTheFileAndRecordsTheRequest()
        {
            var number = Guid.NewGuid().ToString();
            var response = await Get("S_001_001_10", $"number={number}&docview=1");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // For this fresh number the service answers 200 with an empty body: zero bytes by both
            // the header and the content.
            Assert.Equal(0, response.Content.Headers.ContentLength);
            Assert.Empty(await response.Content.ReadAsByteArrayAsync());
            // The request is recorded asynchronously as a Document row whose OuterDocumentNumber
            // is the requested number. The row is joined to Service to read back the code.
            Assert.Equal("S_001_001_10", await WaitForDocument(
                "SELECT Service.Code FROM Document JOIN Service ON Service.ID = Document.ServiceID WHERE OuterDocumentNumber = @value", number));
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            var response = await Get("S_001_002_10", "number=1&docview=1", "wrong");
            // Wrong credentials on a GET give a plain 401, whereas the SOAP services report a
            // refusal inside the body.
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task MissingNumberIsRefused()
        {
            var response = await Get("S_001_003_10", "docview=1");
            // A missing number is reported as 500 with the message in the BLOB element, not as a
            // 400.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("Некорректный запрос", await ErrorText(response));
        }

        [Fact]
        public async Task NonExistentNumberAnswersNotFound()
        {
            var response = await Get("S_001_001_10", "number=test_non_existent_1&docview=1");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("Requesting document N \"test_non_existent_1\" not found", await ErrorText(response));
        }
    }
}
