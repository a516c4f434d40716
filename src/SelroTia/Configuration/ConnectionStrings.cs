/*
 * Holds connection strings for a PostgreSQL database and a MongoDB database.
 */
namespace SelroTia.Configuration
{
    public class ConnectionStrings
    {
        public string PostgreSqlConnection { get; set; }

        public string MongoDBConnection { get; set; }
    }
}
