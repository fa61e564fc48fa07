/*
 * Reads the tenant list of a multitenant instance directly from its SQL Server application
 * database, and provides helpers that build server names and connection strings. The constructor
 * combines server and instance into one data source name through GetSqlServerWithInstance.
 * GetTenants connects to that server and database with Windows authentication and turns each row's
 * settings XML into a Tenant. Errors are rethrown rather than returned.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talrenix.NSMonitorService.ServiceTier;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace NSMonitorService.SQL
{
    internal class SQLHandler
    {
        private ILogger _logger;
        private string Server { get; set; }
        private string Database { get; set; }

        public SQLHandler(ILogger logger, string server, string instance, string database)
        {
            // Server holds the combined data source name, so every connection made here uses it;
            // for example, server "." with instance "INST" becomes "localhost\INST".
            Server = GetSqlServerWithInstance(server, instance);
            Database = database;
            _logger = logger;
        }

        /// <summary>
        /// Throws when the tenants cannot all be read, so a failure never passes as a short list.
        /// </summary>
        public List<Tenant> GetTenants()
        {
            List<Tenant> tenants = [];

            try
            {
                // Uses Windows authentication and a 30-second connect timeout. The connection,
                // command and reader are disposed when the try block ends, including when a row
                // throws.
                using var connection = new SqlConnection(GetConnectionStringDatabase(Server, Database, 30));

                connection.Open();
                // The database name is bracket-quoted with each "]" doubled, so a name such as a]b
                // becomes [a]]b] and the identifier stays whole; the table name is fixed.
                string sql = "SELECT [tenantsettings] FROM [" + Database?.Replace("]", "]]") + "].[dbo].[$ndo$tenants]";
                using var command = new SqlCommand(sql, connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Each row holds tenant settings as an XML blob; a row whose XML fails to
                    // parse fails the whole fetch through the catch.
                    byte[] tenantSettings = (byte[])reader["tenantsettings"];
                    // The cast above throws on a NULL column, which also fails the fetch.
                    // StreamReader decodes the bytes using a byte order mark if one is present,
                    // and UTF-8 otherwise.
                    using var stream = new MemoryStream(tenantSettings);
                    using var streamreader = new StreamReader(stream);
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(streamreader.ReadToEnd());
                    // A missing element becomes an empty string, not null, so a row without an Id
                    // element is still added with an empty Id.
                    string databaseServer = xmlDoc.SelectSingleNode("//NavTenantSettings/DatabaseServer")?.InnerText ?? "";
                    string databaseName = xmlDoc.SelectSingleNode("//NavTenantSettings/DatabaseName")?.InnerText ?? "";
                    string tenantId = xmlDoc.SelectSingleNode("//NavTenantSettings/Id")?.InnerText ?? "";

                    // Companies starts as an empty list so callers can append company names to it.
                    tenants.Add(new Tenant
                    {
                        DatabaseName = databaseName,
                        DatabaseServer = databaseServer,
                        Id = tenantId,
                        Companies = []
                    });
                }
            }
            catch (Exception ex)
            {
                // Rethrown, so the caller logs it through the injected logger.
                Console.Error.WriteLine("Could not fetch tenant list from app database: " + Database + ". Error: " + ex.Message);
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }

            return tenants;
        }


        /// <summary>
        /// Helper method to convert the server and instance to a valid SQL server name
        /// </summary>
        public static string GetSqlServerWithInstance(string server, string instance)
        {
            string serverInstance = "";

            // A null or empty server, or ".", means the local machine.
            if (string.IsNullOrEmpty(server) || server.Equals("."))
            {
                server = "localhost";
            }

            serverInstance = server;

            // MSSQLSERVER is the default instance, which is addressed by host alone: ("SRV1",
            // "MSSQLSERVER") gives "SRV1", while ("SRV1", "INST") gives "SRV1\INST".
            if (!string.IsNullOrEmpty(instance) && !instance.Equals("MSSQLSERVER"))
            {
                serverInstance = server + "\\" + instance;
            }

            return serverInstance;
        }

        /// <summary>
        /// SqlClient treats Data Source/Server, Initial Catalog/Database and SSPI/True as synonyms,
        /// so this string and the private one below describe the same Windows-authenticated
        /// connection; the timeout is in seconds.
        /// </summary>
        public static string GetConnectionString(string server, string database, int timeout)
        {
            return $"Data Source={server}; Initial Catalog={database}; Integrated Security=SSPI; Connection Timeout={timeout};";
        }

        private static string GetConnectionStringDatabase(string server, string database, int timeout)
        {
            return $"Server={server};Database={database};Integrated Security=True;Connection Timeout={timeout};";
        }



        private SqlConnection GetConnection(string connectionString)
        {
            var sqlConnection = new SqlConnection(connectionString);
            try
            {
                sqlConnection.Open();
                _logger.LogTrace("SQL connection established to: " + Server);
                return sqlConnection;
            }
            catch
            {
                sqlConnection.Dispose();
                _logger.LogTrace("SQL connection to: " + Server + " could not be established");
                return null;
            }
        }

        private DataTable ExecuteSqlReader(SqlConnection connection, string sql)
        {
            var dataTable = new DataTable();
            using var cmd = new SqlCommand(sql, connection);
            try
            {
                using var dataReader = cmd.ExecuteReader();
                if (dataReader.HasRows)
                {
                    dataTable.Load(dataReader);
                }
                return dataTable;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "FAILED SQL ExecuteReader: " + sql);
                return null;
            }
        }
    }
}
