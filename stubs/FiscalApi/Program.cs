/*
 * Stand-in for the payment provider's fiscal API, which can't be had here. It serves the one
 * route Worker posts to, checks the key, signature and merchant that Worker sends, taking them
 * from a param.json of the program's shape (--param names another file), and prints each
 * accepted receipt link. Start it with --urls http://127.0.0.1:5080.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var param = JsonDocument.Parse(File.ReadAllText(builder.Configuration["param"] ?? "param.json")).RootElement;
var apiKey = param.GetProperty("ApiKey").GetString()!.Trim();
var secretKey = param.GetProperty("SecretKey").GetString()!.Trim();
var merchantId = param.GetProperty("MerchantId").GetString()!.Trim();

const string fiscalApiPath = "/api/v1/payment/fiscal";

app.MapPost(fiscalApiPath, async (HttpRequest request) =>
{
    var rawBody = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    var signed = request.Headers["X-Timestamp"] + "\nPOST\n" + fiscalApiPath + "\n" + rawBody;
    var expected = Convert.ToHexString(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(secretKey), Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();

    if (request.Headers["X-Api-Key"] != apiKey || request.Headers["X-Signature"] != expected)
    {
        Console.WriteLine("401: wrong X-Api-Key or X-Signature");
        return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    }

    var body = JsonDocument.Parse(rawBody).RootElement;

    string? Field(string name)
    {
        return body.TryGetProperty(name, out var value) ? value.GetString() : null;
    }

    var orderId = Field("orderId");
    var fiscalUrl = Field("fiscalUrl");

    if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(fiscalUrl) || Field("merchantId") != merchantId)
    {
        Console.WriteLine("400: missing orderId or fiscalUrl, or another merchantId");
        return Results.BadRequest(new { error = "orderId and fiscalUrl are required and merchantId must match" });
    }

    Console.WriteLine("Accepted orderId " + orderId + ": " + fiscalUrl);
    return Results.Ok(new { accepted = orderId });
});

app.Run();
