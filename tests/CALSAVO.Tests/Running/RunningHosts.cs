/*
 * Gives the database tests their host connection strings from environment variables, a free
 * loopback port, and tables to read. Seed opens the connection it is handed and disposes it when
 * done. Between those steps it creates the table and inserts each row through Execute, which binds
 * the named parameters to a command on that open connection.
 */
using System.Data.Common;
using System.Net;
using System.Net.Sockets;

namespace CALSAVO.Tests.Running;

/// <summary>The database hosts of the tests: .ci/hosts.sh starts them and .ci/run exports their connection strings.</summary>
internal static class RunningHosts
{
    /// <summary>
    /// Names of the environment variables that Get reads, one per database host.
    /// </summary>
    public const string POSTGRESQL = "CALSAVO_TEST_POSTGRESQL";
    public const string MARIADB = "CALSAVO_TEST_MARIADB";

    /// <summary>
    /// A missing or empty variable both throw, so a test fails with the setup hint rather than
    /// connecting with an empty string.
    /// </summary>
    public static string Get(string variable) => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value
        ? value
        : throw new InvalidOperationException($"{variable} is not set: start the hosts with .ci/hosts.sh and source /tmp/calsavo-hosts.env (.ci/run does both).");

    /// <summary>
    /// Port 0 makes the system pick an unused port; the listener stops before returning, so nothing
    /// in this process is listening on it.
    /// </summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Creates the table (id, name) with one row per name.</summary>
    public static void Seed(DbConnection connection, string table, params string[] names)
    {
        // The using block disposes the caller's connection, so it cannot be used again after Seed.
        using (connection)
        {
            connection.Open();
            Execute(connection, $"CREATE TABLE {table} (id INTEGER, name VARCHAR(20))");
            for (var i = 0; i < names.Length; i++)
            {
                // Ids start at 1: names "a","b" give rows (1,"a") and (2,"b").
                Execute(connection, $"INSERT INTO {table} (id, name) VALUES (@id, @name)", ("@id", i + 1), ("@name", names[i]));
            }
        }
    }

    public static void Execute(DbConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        // The connection must already be open, as Seed ensures; the command is disposed after
        // ExecuteNonQuery, and its row count is discarded.
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
        command.ExecuteNonQuery();
    }
}
