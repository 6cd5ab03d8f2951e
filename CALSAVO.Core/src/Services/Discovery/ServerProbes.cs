using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using static CALSAVO.Core.Models.Configuration.DatabaseServer;

namespace CALSAVO.Core.Services.Discovery;

/// <summary>
/// One probe per server kind: each opens a connection, reads or asks for the greeting of the
/// server's own protocol (no login) and tells from it what the server is and, where the greeting
/// says it, its version. No answer within the timeout means nothing is there.
/// </summary>
internal static class ServerProbes
{
    public const int POSTGRESQL_PORT = 5432;
    public const int MYSQL_PORT = 3306;
    public const int SQL_SERVER_PORT = 1433;
    public const int SQL_BROWSER_PORT = 1434;

    private const int MAX_MESSAGE = 64 * 1024;

    /// <summary>
    /// PostgreSQL: a startup message for the user postgres. The server answers with an authentication
    /// request or an error; only when it lets the user in without a password (trust) does it tell its
    /// version, in the ParameterStatus server_version that follows.
    /// </summary>
    public static Task<(DatabaseServerType Type, string? Version, int Port)?> PostgreSqlAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken) =>
        TcpAsync<(DatabaseServerType, string?, int)?>(address, POSTGRESQL_PORT, timeout, cancellationToken, async (stream, token) =>
        {
            var parameters = Encoding.UTF8.GetBytes("user\0postgres\0application_name\0CALSAVO\0\0");
            var startup = new byte[8 + parameters.Length];
            BinaryPrimitives.WriteInt32BigEndian(startup, startup.Length);
            BinaryPrimitives.WriteInt32BigEndian(startup.AsSpan(4), 3 << 16); // protocol 3.0
            parameters.CopyTo(startup, 8);
            await stream.WriteAsync(startup, token);

            var (kind, body) = await ReadPostgreSqlMessageAsync(stream, token);
            if (kind is not ('R' or 'E'))
                return null;

            string? version = null;
            if (kind == 'R' && body.Length >= 4 && BinaryPrimitives.ReadInt32BigEndian(body) == 0) // AuthenticationOk
            {
                while (true)
                {
                    (kind, body) = await ReadPostgreSqlMessageAsync(stream, token);
                    if (kind != 'S')
                        break; // ReadyForQuery, or an error
                    var pair = Encoding.UTF8.GetString(body).Split('\0');
                    if (pair.Length >= 2 && pair[0] == "server_version")
                        version = pair[1];
                }
                await stream.WriteAsync(new byte[] { (byte)'X', 0, 0, 0, 4 }, token); // Terminate
            }

            return (DatabaseServerType.POSTGRESQL, version, POSTGRESQL_PORT);
        });

    private static async Task<(char Kind, byte[] Body)> ReadPostgreSqlMessageAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[5];
        await stream.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        if (length < 4 || length > MAX_MESSAGE)
            return ('\0', []);
        var body = new byte[length - 4];
        await stream.ReadExactlyAsync(body, token);
        return ((char)header[0], body);
    }

    /// <summary>
    /// MySQL and MariaDB: the server speaks first, with a handshake packet (protocol 10) whose server
    /// version names MariaDB ("5.5.5-10.11.6-MariaDB-..."; the 5.5.5- prefix is for old clients), or
    /// with an error packet when it refuses this host, whose text names the product.
    /// </summary>
    public static Task<(DatabaseServerType Type, string? Version, int Port)?> MySqlAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken) =>
        TcpAsync<(DatabaseServerType, string?, int)?>(address, MYSQL_PORT, timeout, cancellationToken, async (stream, token) =>
        {
            var header = new byte[4];
            await stream.ReadExactlyAsync(header, token);
            var length = header[0] | header[1] << 8 | header[2] << 16;
            if (length < 2 || length > MAX_MESSAGE)
                return null;
            var payload = new byte[length];
            await stream.ReadExactlyAsync(payload, token);

            if (payload[0] == 0xFF && length > 3) // error packet: code, then the message
            {
                var message = Encoding.UTF8.GetString(payload, 3, length - 3);
                return (message.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? DatabaseServerType.MARIADB : DatabaseServerType.MYSQL, null, MYSQL_PORT);
            }
            if (payload[0] != 10)
                return null;

            var end = Array.IndexOf(payload, (byte)0, 1);
            if (end < 0)
                return null;
            var version = Encoding.ASCII.GetString(payload, 1, end - 1);
            if (!version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase))
                return (DatabaseServerType.MYSQL, version, MYSQL_PORT);
            return (DatabaseServerType.MARIADB, version.StartsWith("5.5.5-", StringComparison.Ordinal) ? version[6..] : version, MYSQL_PORT);
        });

    /// <summary>
    /// SQL Server: a TDS PRELOGIN packet asking for the VERSION and ENCRYPTION options; the server's
    /// PRELOGIN answer carries its version (major, minor, build).
    /// </summary>
    public static Task<(DatabaseServerType Type, string? Version, int Port)?> SqlServerAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken) =>
        TcpAsync<(DatabaseServerType, string?, int)?>(address, SQL_SERVER_PORT, timeout, cancellationToken, async (stream, token) =>
        {
            byte[] prelogin =
            [
                0x12, 0x01, 0x00, 26, 0x00, 0x00, 0x01, 0x00,  // header: PRELOGIN, end of message, length 26
                0x00, 0x00, 11, 0x00, 6,                         // VERSION at 11, 6 bytes
                0x01, 0x00, 17, 0x00, 1,                         // ENCRYPTION at 17, 1 byte
                0xFF,                                            // end of options
                0, 0, 0, 0, 0, 0,                                // client version
                0x02                                             // encryption not supported
            ];
            await stream.WriteAsync(prelogin, token);

            var header = new byte[8];
            await stream.ReadExactlyAsync(header, token);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            if (header[0] != 0x04 || length <= 0)
                return null;
            var payload = new byte[length];
            await stream.ReadExactlyAsync(payload, token);

            for (var i = 0; i + 5 <= payload.Length && payload[i] != 0xFF; i += 5)
            {
                var offset = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 1));
                if (payload[i] == 0x00 && BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 3)) >= 4 && offset + 4 <= payload.Length)
                    return (DatabaseServerType.MSSQL, $"{payload[offset]}.{payload[offset + 1]}.{BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(offset + 2))}", SQL_SERVER_PORT);
            }
            return (DatabaseServerType.MSSQL, null, SQL_SERVER_PORT);
        });

    /// <summary>
    /// The SQL Server Browser (UDP 1434): CLNT_UCAST_EX asks for every instance; the answer is
    /// "ServerName;X;InstanceName;Y;IsClustered;No;Version;16.0.1000.6;tcp;1433;;..." per instance.
    /// The default instance (MSSQLSERVER) is left to the port 1433 probe.
    /// </summary>
    public static async Task<IReadOnlyList<(string Instance, string? Version)>> SqlBrowserAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(timeout);
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Connect(address, SQL_BROWSER_PORT);
            await udp.SendAsync(new byte[] { 0x03 }, timer.Token);
            var answer = (await udp.ReceiveAsync(timer.Token)).Buffer;
            if (answer.Length < 3 || answer[0] != 0x05)
                return [];

            var instances = new List<(string, string?)>();
            foreach (var record in Encoding.UTF8.GetString(answer, 3, answer.Length - 3).Split(";;", StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = record.Split(';');
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i + 1 < fields.Length; i += 2)
                    values[fields[i]] = fields[i + 1];
                if (values.TryGetValue("InstanceName", out var instance) && instance.Length > 0 && !instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                    instances.Add((instance, values.GetValueOrDefault("Version")));
            }
            return instances;
        }
        catch (Exception exception) when (exception is SocketException || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return [];
        }
    }

    /// <summary>Connects, runs the exchange within the timeout, and gives null for anything but an answer.</summary>
    private static async Task<T?> TcpAsync<T>(IPAddress address, int port, TimeSpan timeout, CancellationToken cancellationToken, Func<Stream, CancellationToken, Task<T?>> exchange)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(timeout);
        try
        {
            using var client = new TcpClient(AddressFamily.InterNetwork);
            await client.ConnectAsync(address, port, timer.Token);
            await using var stream = client.GetStream();
            return await exchange(stream, timer.Token);
        }
        catch (Exception exception) when (exception is SocketException or IOException || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return default;
        }
    }
}
