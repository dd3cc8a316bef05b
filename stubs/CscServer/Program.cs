// Stand-in for the CSC signing service and its OAuth server, for tests and example runs on this
// machine; not the real service. Users come from users.json beside it; a root CA, an intermediate
// and one RSA key and certificate per credential are made at each start.
// Options: --port N (default 5080), --tokenSeconds N (access token lifetime, default 3600),
// --caOut DIR (writes DIR/Root/root.cer and DIR/Intermediate/intermediate.cer).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using OtpNet;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var config = app.Configuration;
app.Urls.Add("http://127.0.0.1:" + (config["port"] ?? "5080"));
var tokenSeconds = int.Parse(config["tokenSeconds"] ?? "3600");

var users = JsonSerializer.Deserialize<User[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
var now = DateTimeOffset.UtcNow;
var root = MakeCertificate("CN=CSC Stand-in Root CA", null, true);
var intermediate = MakeCertificate("CN=CSC Stand-in Intermediate CA", root, true);
var keys = users.SelectMany(u => u.credentials.Select(c => (c.id, cert: MakeCertificate($"CN={u.username} {c.type}, O=CSC Stand-in", intermediate, false))))
    .ToDictionary(k => k.id, k => k.cert);
if (config["caOut"] is string caOut)
{
    Directory.CreateDirectory(Path.Combine(caOut, "Root"));
    Directory.CreateDirectory(Path.Combine(caOut, "Intermediate"));
    File.WriteAllBytes(Path.Combine(caOut, "Root", "root.cer"), root.RawData);
    File.WriteAllBytes(Path.Combine(caOut, "Intermediate", "intermediate.cer"), intermediate.RawData);
}

var accessTokens = new ConcurrentDictionary<string, (User user, DateTimeOffset expires)>();
var refreshTokens = new ConcurrentDictionary<string, User>();
var sads = new ConcurrentDictionary<string, (string credentialID, string[] hashes)>();

app.MapPost("/oauth2/token", (JsonElement body) =>
{
    var user = Str(body, "grant_type") switch
    {
        "password" => users.FirstOrDefault(u => u.username == Str(body, "username") && u.password == Str(body, "password")),
        "refresh_token" => refreshTokens.GetValueOrDefault(Str(body, "refresh_token") ?? ""),
        _ => null
    };
    if (user == null) return Error(400, "invalid_grant", "invalid_grant");

    var token = NewId();
    var refresh = NewId();
    accessTokens[token] = (user, DateTimeOffset.UtcNow.AddSeconds(tokenSeconds));
    refreshTokens[refresh] = user;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = tokenSeconds, refresh_token = refresh });
});

app.MapPost("/csc/v1/credentials/list", (HttpRequest request, JsonElement body) =>
    Authorized(request, user => Results.Json(new
    {
        credentialIDs = user.credentials.Where(c => Str(body, "clientData") is not string type || c.type == type).Select(c => c.id)
    })));

app.MapPost("/csc/v1/credentials/info", (HttpRequest request, JsonElement body) =>
    Authorized(request, user =>
    {
        var credential = user.credentials.FirstOrDefault(c => c.id == Str(body, "credentialID") && (Str(body, "clientData") is not string type || c.type == type));
        if (credential == null) return Error(400, "invalid_request", "invalid credentialID");

        var cert = keys[credential.id];
        return Results.Json(new
        {
            description = credential.type + " credential",
            key = new { status = "enabled", algo = new[] { "1.2.840.113549.1.1.11" }, len = cert.GetRSAPublicKey()!.KeySize },
            cert = new
            {
                status = "valid",
                certificates = new[] { cert, intermediate, root }.Select(c => Convert.ToBase64String(c.RawData)),
                issuerDN = cert.Issuer,
                serialNumber = cert.SerialNumber,
                subjectDN = cert.Subject,
                validFrom = cert.NotBefore.ToUniversalTime().ToString("yyyyMMddHHmmss'Z'"),
                validTo = cert.NotAfter.ToUniversalTime().ToString("yyyyMMddHHmmss'Z'")
            },
            authMode = "explicit",
            SCAL = "2",
            multisign = false,
            lang = "en-US"
        });
    }));

app.MapPost("/csc/v1/credentials/authorize", (HttpRequest request, JsonElement body) =>
    Authorized(request, user =>
    {
        var credential = user.credentials.FirstOrDefault(c => c.id == Str(body, "credentialID"));
        if (credential == null) return Error(400, "invalid_request", "invalid credentialID");

        var otp = Str(body, "OTP") ?? "";
        if (!new Totp(Base32Encoding.ToBytes(user.totp)).VerifyTotp(otp, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
            return Error(400, "invalid_request", "invalid otp");

        var sad = NewId();
        sads[sad] = (credential.id, Hashes(body));
        return Results.Json(new { SAD = sad });
    }));

app.MapPost("/csc/v1/signatures/signHash", (HttpRequest request, JsonElement body) =>
    Authorized(request, user =>
    {
        var credentialID = Str(body, "credentialID");
        var hashes = Hashes(body);
        // A SAD serves once, for the credential and the hashes it was given for.
        if (!sads.TryRemove(Str(body, "SAD") ?? "", out var sad) || sad.credentialID != credentialID
            || user.credentials.All(c => c.id != credentialID) || hashes.Length == 0 || hashes.Except(sad.hashes).Any())
            return Error(400, "invalid_request", "invalid SAD");

        using var key = keys[credentialID!].GetRSAPrivateKey()!;
        return Results.Json(new
        {
            signatures = hashes.Select(h =>
            {
                var hash = Convert.FromBase64String(h);
                // The algorithm is chosen from the hash length alone: 48 bytes gives SHA-384, 64
                // bytes gives SHA-512, and anything else SHA-256. No algorithm field of the
                // request is read, whereas the CSC signHash call names its signing algorithm in
                // the request.
                var algorithm = hash.Length switch { 48 => HashAlgorithmName.SHA384, 64 => HashAlgorithmName.SHA512, _ => HashAlgorithmName.SHA256 };
                return Convert.ToBase64String(key.SignHash(hash, algorithm, RSASignaturePadding.Pkcs1));
            }).ToArray()
        });
    }));

app.Run();

IResult Authorized(HttpRequest request, Func<User, IResult> handler)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !accessTokens.TryGetValue(header.Substring(7), out var token))
        return Error(401, "invalid_token", "invalid access token");
    if (token.expires < DateTimeOffset.UtcNow)
        return Error(401, "invalid_token", "expired access token");
    return handler(token.user);
}

X509Certificate2 MakeCertificate(string subject, X509Certificate2? issuer, bool isCA)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(isCA, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(isCA ? X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign : X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
    if (issuer == null) return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));

    var serial = RandomNumberGenerator.GetBytes(12);
    serial[0] &= 0x7F;
    using var cert = request.Create(issuer, now.AddDays(-1), now.AddYears(isCA ? 5 : 1), serial);
    return cert.CopyWithPrivateKey(key);
}

static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

static string? Str(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

static string[] Hashes(JsonElement body) =>
    body.TryGetProperty("hash", out var hash) && hash.ValueKind == JsonValueKind.Array ? hash.EnumerateArray().Select(h => h.GetString() ?? "").ToArray() : [];

static IResult Error(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

record Credential(string id, string type);

record User(string username, string password, string totp, Credential[] credentials);
