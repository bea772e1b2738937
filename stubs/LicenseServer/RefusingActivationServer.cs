// STAND-IN: not the maker's activation service, which cannot be had here. It listens on loopback
// and answers api/v1/activate and api/v1/deactivate as that service answers a request it refuses.
// It always refuses: it issues no licence and holds no signing key.
using System.Net;
using System.Text.Json;
using FieldFindings.Licensing;

namespace FieldFindings.LicenseServer;

public sealed class RefusingActivationServer : IDisposable
{
    public const string ActivationRefused =
        "This activation service stand-in issues no licenses. Use file activation with a license file from the publisher.";
    public const string DeactivationRefused =
        "This activation service stand-in holds no activations to release.";

    private readonly HttpListener listener = new();

    /// <param name="prefix">A loopback address such as http://127.0.0.1:5077/.</param>
    public RefusingActivationServer(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            using var response = context.Response;
            var route = context.Request.HttpMethod == "POST" ? context.Request.Url!.AbsolutePath : "";
            object? body = route switch
            {
                "/api/v1/activate" => new OnlineActivationResponse { Success = false, Code = "activation_refused", Message = ActivationRefused },
                "/api/v1/deactivate" => new OnlineDeactivationResponse { Success = false, Code = "deactivation_refused", Message = DeactivationRefused },
                _ => null
            };
            response.StatusCode = body is null ? (int)HttpStatusCode.NotFound : (int)HttpStatusCode.Forbidden;
            if (body is null) continue;

            response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(response.OutputStream, body, body.GetType(), LicenseCodec.ApiJsonOptions);
        }
    }

    public void Dispose() => listener.Close();
}
