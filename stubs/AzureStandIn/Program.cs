// Stand-in for the three hosts DTUScaling talks to, over one state: Azure SQL Database (TDS on
// SqlPort), and Azure AD sign-in and Azure Resource Manager (HTTPS on localhost:HttpsPort). It holds
// the databases of one server with their edition and service objective, the SQL login and the
// Azure AD user that it accepts; a Resource Manager PATCH changes the tier that the TDS side then
// reports. Everything is given on the command line (see stubs/start.sh).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

// Serves Azure AD password sign-in and a Resource Manager PATCH over HTTPS, and Azure SQL TDS over
// a plain socket, all from one in-memory table of databases that the PATCH writes and the TDS
// query reads.
var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(cfg.GetValue<int>("HttpsPort"),
    l => l.UseHttps(X509Certificate2.CreateFromPemFile(cfg["Cert"]!, cfg["Key"]))));
var app = builder.Build();

var databases = new ConcurrentDictionary<string, (string Edition, string Tier)>();
databases[cfg["Database"]!] = ("Standard", cfg["Tier"]!);
var tokens = new ConcurrentDictionary<string, string>(); // access token -> resource it was issued for

// Azure AD, as ADAL calls it for a password sign-in.
app.MapGet("/common/UserRealm/{user}", (string user) => Results.Json(new
{
    account_type = string.Equals(user, cfg["AadUser"], StringComparison.OrdinalIgnoreCase) ? "Managed" : "Unknown"
}));
app.MapPost("/{tenant}/oauth2/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "password" || form["password"] != cfg["AadPassword"]
        || !string.Equals(form["username"], cfg["AadUser"], StringComparison.OrdinalIgnoreCase))
    {
        Console.WriteLine($"sign-in refused for {form["username"]}");
        return Results.Json(new { error = "invalid_grant", error_description = "Invalid username or password." }, statusCode: 400);
    }
    // The token is a random opaque string, not a signed JWT as Azure AD issues, and it stays valid
    // here for the life of the process despite expires_in.
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    tokens[token] = form["resource"].ToString();
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = "3600", resource = form["resource"].ToString() });
});

// Resource Manager: a PATCH of a database sets its service objective to sku.name.
app.MapMethods("/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.Sql/servers/{server}/databases/{name}",
    new[] { "PATCH" }, async (HttpRequest request, string server, string name) =>
{
    var bearer = request.Headers.Authorization.ToString();
    if (!bearer.StartsWith("Bearer ") || !tokens.TryGetValue(bearer[7..], out var resource) || resource != "https://management.azure.com/")
        return Results.StatusCode(401);
    if (server != cfg["Server"] || !databases.TryGetValue(name, out var database))
        return Results.NotFound();
    var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    var tier = (string?)body["sku"]?["name"] ?? database.Tier;
    var edition = (string?)body["sku"]?["tier"] ?? database.Edition;
    // The new tier takes effect at once, whereas in Azure a scale operation runs for some time
    // before the database reports its new service objective.
    databases[name] = (edition, tier);
    Console.WriteLine($"{name}: {database.Tier} -> {tier}");
    var answer = new JObject
    {
        ["name"] = name,
        ["sku"] = new JObject { ["name"] = tier, ["tier"] = edition },
        ["properties"] = body["properties"] ?? new JObject(),
    };
    answer["properties"]!["currentServiceObjectiveName"] = tier;
    return Results.Content(answer.ToString(), "application/json");
});

var sql = new TcpListener(IPAddress.Loopback, cfg.GetValue<int>("SqlPort"));
sql.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await sql.AcceptTcpClientAsync();
        _ = Task.Run(() => ServeTds(client));
    }
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("ready"));
app.Lifetime.ApplicationStopped.Register(() =>
{
    foreach (var (name, database) in databases) Console.WriteLine($"{name} is at {database.Tier}");
});
app.Run();

// Azure SQL Database: one TDS session, without encryption.
void ServeTds(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var (type, data) = ReadMessage(stream);
            var reply = new BinaryWriter(new MemoryStream());
            switch (type)
            {
                case 0x12: // PRELOGIN: VERSION 12.0, ENCRYPTION 0x02 (not supported)
                    // Real Azure SQL Database requires encryption on every connection, so it would
                    // not accept a session that this answer leaves unencrypted.
                    reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 12, 0, 0, 0, 0, 0, 0x02 });
                    break;
                case 0x10: // LOGIN7
                    var user = LoginField(data, 40, false);
                    var password = LoginField(data, 44, true);
                    var databaseName = LoginField(data, 68, false);
                    if (user == cfg["SqlLogin"] && password == cfg["SqlPassword"] && databases.ContainsKey(databaseName))
                    {
                        Token(reply, 0xAD, w =>
                        {
                            w.Write((byte)1);
                            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                            BVarChar(w, "AzureStandIn");
                            w.Write(new byte[] { 12, 0, 0, 0 });
                        });
                        Done(reply, 0x00, 0, 0);
                    }
                    else
                        Error(reply, 18456, 14, $"Login failed for user '{user}'.");
                    break;
                case 0x01: // SQL_BATCH: only the service objective query is understood
                    var headers = BitConverter.ToInt32(data, 0);
                    var text = Encoding.Unicode.GetString(data, headers, data.Length - headers);
                    if (!text.Contains("sys.database_service_objectives", StringComparison.OrdinalIgnoreCase))
                    {
                        Error(reply, 40000, 16, "The stand-in understands only the service objective query.");
                        break;
                    }
                    string[] columns = { "name", "edition", "service_objective" };
                    reply.Write((byte)0x81);
                    reply.Write((ushort)columns.Length);
                    foreach (var column in columns)
                    {
                        reply.Write(0u);
                        reply.Write((ushort)0x0001);
                        reply.Write((byte)0xE7);
                        reply.Write((ushort)256);
                        reply.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                        BVarChar(reply, column);
                    }
                    var rows = databases.ToArray();
                    foreach (var (name, database) in rows)
                    {
                        reply.Write((byte)0xD1);
                        foreach (var value in new[] { name, database.Edition, database.Tier })
                        {
                            reply.Write((ushort)(value.Length * 2));
                            reply.Write(Encoding.Unicode.GetBytes(value));
                        }
                    }
                    Done(reply, 0x10, 0xC1, rows.Length);
                    break;
                case 0x06: // ATTENTION
                    Done(reply, 0x20, 0, 0);
                    break;
                default:
                    Error(reply, 40000, 16, $"The stand-in does not take TDS packets of type {type}.");
                    break;
            }
            var payload = ((MemoryStream)reply.BaseStream).ToArray();
            var length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(payload);
        }
    }
    catch (EndOfStreamException) { }
    catch (IOException) { }
}

// A whole message: packets joined until one has the end-of-message bit.
static (byte Type, byte[] Data) ReadMessage(Stream stream)
{
    var data = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        data.Write(body);
    } while ((header[1] & 0x01) == 0);
    return (header[0], data.ToArray());
}

// A LOGIN7 string: offset and length in characters at the given place; the password is XORed
// with 0xA5 after its nibbles were swapped.
static string LoginField(byte[] login, int at, bool password)
{
    var bytes = login.AsSpan(BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2).ToArray();
    if (password)
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i] ^ 0xA5;
            bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
    return Encoding.Unicode.GetString(bytes);
}

static void BVarChar(BinaryWriter writer, string value)
{
    writer.Write((byte)value.Length);
    writer.Write(Encoding.Unicode.GetBytes(value));
}

// A token with a two-byte length before its body.
static void Token(BinaryWriter writer, byte type, Action<BinaryWriter> body)
{
    var buffer = new BinaryWriter(new MemoryStream());
    body(buffer);
    var bytes = ((MemoryStream)buffer.BaseStream).ToArray();
    writer.Write(type);
    writer.Write((ushort)bytes.Length);
    writer.Write(bytes);
}

void Error(BinaryWriter writer, int number, byte severity, string message)
{
    Token(writer, 0xAA, w =>
    {
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(w, cfg["Server"]!);
        BVarChar(w, "");
        w.Write(1);
    });
    Done(writer, 0x02, 0, 0);
}

static void Done(BinaryWriter writer, ushort status, ushort command, long count)
{
    writer.Write((byte)0xFD);
    writer.Write(status);
    writer.Write(command);
    writer.Write(count);
}
