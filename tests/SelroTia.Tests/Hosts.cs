/*
 * Gives the tests the addresses of PostgreSQL, the gateway, RabbitMQ and MongoDB. Each one is read
 * from an environment variable on every access and falls back to a local default.
 */
using System;

namespace SelroTia.Tests
{
    /// <summary>
    /// Where the hosts that run.sh starts are reached
    /// </summary>
    public static class Hosts
    {
        public static string PostgreSql =>
            Environment.GetEnvironmentVariable("SELROTIA_POSTGRESQL")
            ?? "Host=127.0.0.1;Port=5432;Database=selrotia;Username=selrotia;Password=selrotia";

        /// <summary>
        /// The trailing slash matters: HttpClient resolves soap/... against this address, and
        /// without the slash the last path segment would be replaced.
        /// </summary>
        public static string Gateway =>
            Environment.GetEnvironmentVariable("SELROTIA_GATEWAY") ?? "http://127.0.0.1:5000/";

        public static string RabbitMq =>
            Environment.GetEnvironmentVariable("SELROTIA_RABBITMQ") ?? "127.0.0.1";

        public static string Mongo =>
            Environment.GetEnvironmentVariable("SELROTIA_MONGO") ?? "mongodb://127.0.0.1:27017/selrotia";
    }
}
