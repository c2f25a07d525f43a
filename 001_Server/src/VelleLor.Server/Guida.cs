/*
 * Registers a POST endpoint that relays the request body, unchanged, as JSON to an external
 * assistant service and passes back that service's body and status code. It rejects bodies over
 * 60,000 characters, and if the service can't be reached it returns a fixed message.
 */
namespace VelleLor.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Endpoint dell'assistente di aiuto: non risponde lui, gira la
/// conversazione all'IA Evviria.
/// </summary>
public static class Guida
{
    /// <summary>
    /// One client is shared by all requests; when the 60-second timeout runs out, it throws
    /// TaskCanceledException, which the catch below handles.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private const string Indirizzo = "https://assistente.example/assistente-ip/api/guida";

    public static void Registra(WebApplication app)
    {
        app.MapPost("/api/guida/chat", async (HttpRequest req) =>
        {
            using var r = new StreamReader(req.Body);
            var corpo = await r.ReadToEndAsync();
            // Length counts characters after UTF-8 decoding, not bytes.
            if (corpo.Length > 60_000)
            {
                return Results.BadRequest(Pratiche.Errore("Conversazione troppo lunga"));
            }
            try
            {
                // If EVVIRIA_ASSISTENTE is set, its value replaces the built-in address.
                using var risp = await Http.PostAsync(
                    Environment.GetEnvironmentVariable("EVVIRIA_ASSISTENTE") ?? Indirizzo,
                    new StringContent(corpo, System.Text.Encoding.UTF8, "application/json"));
                var testo = await risp.Content.ReadAsStringAsync();
                return Results.Content(testo, "application/json", System.Text.Encoding.UTF8,
                    (int)risp.StatusCode);
            }
            catch (Exception e) when (
                e is HttpRequestException or TaskCanceledException)
            {
                // Failure answers 200 with a testo field, so the caller shows it as an ordinary
                // reply.
                return Results.Ok(new
                {
                    testo = "Serve la connessione a internet per l'assistente. "
                          + "Riprova tra poco.",
                });
            }
        });
    }
}
