// Stand-in for the production certificate service (OKI) that BoardInit -g (SolbeLor.Embedded.BoardHelper OkiBode500) asks for the
// device certificate: GET /echo answers; POST /certificates with {"serialNumber", "csr"} (JSON, the request
// as PEM, "Authorization: Bearer TOKEN") checks the request's signature and that its subject names the
// serial number (CN=BODE500-<serial>), then signs it with a test CA and answers the certificate as PEM.
// The test CA (ECDSA P-256) is made on first start and kept in the CA folder. Listens on 127.0.0.1 only.
//   certificateService [--port 8444] [--caDirectory DIR (default ./ca)] [--token TOKEN (default: any)]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

var port = 8444;
var caDirectory = "ca";
string? token = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--caDirectory": caDirectory = args[i + 1]; break;
        case "--token": token = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

var ca = LoadOrCreateCa(caDirectory);
Console.WriteLine($"Test CA: {ca.Subject} ({Path.GetFullPath(caDirectory)})");

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
var app = builder.Build();

app.MapGet("/echo", () => "echo");
app.MapPost("/certificates", (HttpRequest request, CertificateRequestBody body) =>
{
    if (token != null && request.Headers.Authorization.ToString() != "Bearer " + token)
        return Results.Unauthorized();

    CertificateRequest signingRequest;
    try
    {
        // Loading checks the request's signature with the public key it carries.
        signingRequest = CertificateRequest.LoadSigningRequestPem(body.Csr, HashAlgorithmName.SHA256);
    }
    catch (CryptographicException e)
    {
        return Results.BadRequest($"signing request refused: {e.Message}");
    }

    var commonName = signingRequest.SubjectName.EnumerateRelativeDistinguishedNames()
        .FirstOrDefault(name => name.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue();
    if (commonName != "BODE500-" + body.SerialNumber)
        return Results.BadRequest($"subject {commonName} does not name serial number {body.SerialNumber}");

    signingRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    signingRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
    var serial = new byte[16];
    RandomNumberGenerator.Fill(serial);
    serial[0] &= 0x7F;
    using var certificate = signingRequest.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), ca.NotAfter.AddDays(-1), serial);
    Console.WriteLine($"Issued {certificate.Subject}, serial {certificate.SerialNumber}");
    return Results.Text(certificate.ExportCertificatePem() + "\n", "application/x-pem-file");
});

app.Run();
return 0;

static X509Certificate2 LoadOrCreateCa(string directory)
{
    var certificateFile = Path.Combine(directory, "ca.pem");
    var keyFile = Path.Combine(directory, "ca.key.pem");
    if (File.Exists(certificateFile) && File.Exists(keyFile))
        return X509Certificate2.CreateFromPemFile(certificateFile, keyFile);

    Directory.CreateDirectory(directory);
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=Test CA (certificate service stand-in)", key, HashAlgorithmName.SHA256);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
    File.WriteAllText(certificateFile, ca.ExportCertificatePem() + "\n");
    File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem() + "\n");
    return X509Certificate2.CreateFromPemFile(certificateFile, keyFile);
}

internal record CertificateRequestBody(string SerialNumber, string Csr);
