using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleLor.Server;

// Ponte verso il servizio AI di EvviRia.
// Il frontend chiama endpoint locali /api/ai/*; sotto, con la chiave EvviRia salvata nelle impostazioni,
// il traffico va server-to-server verso /studio-api di EvviRia.
public static class AiEvviria
{
    // Indirizzo predefinito del servizio AI. Lo sviluppo puo
    // sostituirlo con VELLELOR_API (es. http://localhost:5098).
    public const string IndirizzoPredefinito = "https://ai-service.example/studio-api";

    // Indirizzo effettivamente usato: variabile d'ambiente VELLELOR_API (sviluppo, es.
    // http://localhost:5098) o l'indirizzo predefinito.
    public static string IndirizzoAttuale() => Indirizzo();

    static string Indirizzo() => (Environment.GetEnvironmentVariable("VELLELOR_API") ?? IndirizzoPredefinito).TrimEnd('/');

    public static void Registra(WebApplication app, Database db)
    {
        app.MapGet("/api/ai/stato", async () => await Inoltra(db, HttpMethod.Get, "/stato", null));
        app.MapGet("/api/ai/movimenti", async () => await Inoltra(db, HttpMethod.Get, "/movimenti", null));
        app.MapPost("/api/ai/preventivo", async (HttpRequest req) => await Inoltra(db, HttpMethod.Post, "/ritocco/preventivo", await Corpo(req)));
        app.MapPost("/api/ai/ritocco", async (HttpRequest req) => await Inoltra(db, HttpMethod.Post, "/ritocco", await Corpo(req)));
        app.MapPost("/api/ai/ricarica", async (HttpRequest req) => await Inoltra(db, HttpMethod.Post, "/ricarica", await Corpo(req)));

        // Suggerimenti indirizzi mentre si scrive l'indirizzo nell'ordine dell'e-commerce.
        // Se il servizio di EvviRia non risponde, il campo resta usabile a mano:
        // si restituisce un elenco vuoto con il motivo, senza errore HTTP.
        app.MapGet("/api/indirizzi", async (string? q) =>
        {
            q = (q ?? "").Trim();
            // Queries shorter than four characters after trimming never reach the service. The
            // reply has the same shape as a failure, just without errore.
            if (q.Length < 4) return Results.Ok(new { suggerimenti = Array.Empty<object>() });
            // The query is cut to its first 120 characters before escaping. The call gets its own
            // 8-second limit instead of the client's four minutes, so suggestions never wait long
            // while the user types.
            var (stato, corpo, _, errore) = await Chiama(db, HttpMethod.Get, "/indirizzi?q=" + Uri.EscapeDataString(q[..Math.Min(q.Length, 120)]), null, TimeSpan.FromSeconds(8));
            // Any status other than 200 still answers 200 with an empty list. That includes 0 for
            // a missing key, 503 for no connection and 504 for the 8-second timeout. In those
            // cases errore is null, so the generic message fills it.
            if (stato != 200) return Results.Ok(new { suggerimenti = Array.Empty<object>(), errore = errore ?? "Suggerimenti indirizzi non disponibili" });
            // The service body is passed on unchanged, always labelled as JSON.
            return Results.Bytes(corpo!, "application/json");
        });

        // Prova una chiave EvviRia appena incollata nelle impostazioni, cosi la maestra vede il collegamento prima di salvare.
        app.MapPost("/api/ai/prova-chiave", async (HttpRequest req) =>
        {
            using var doc = JsonDocument.Parse(await Corpo(req));
            // The key typed in the form replaces the saved one, so it can be tried before saving.
            // Only a missing or blank key is refused here.
            var chiave = doc.RootElement.TryGetProperty("chiave", out var k) ? k.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(chiave)) return Results.BadRequest(Pratiche.Errore("Scrivi la chiave di collegamento"));
            return await Inoltra(db, HttpMethod.Get, "/stato", null, chiave);
        });
    }

    // Testo AI dagli endpoint interni del server AI, con la chiave EvviRia come Bearer. Il testo e un campo; se il
    // servizio non risponde si restituisce il motivo per l'avviso, cosi il chiamante lascia il testo vuoto.
    public static async Task<string?> Testo(Database db, string percorso, object corpo)
        => (await TestoConEsito(db, percorso, corpo)).testo;

    /// <summary>
    /// Network, timeout and JSON failures never throw from here. Every outcome sets exactly one of
    /// testo and errore.
    /// </summary>
    public static async Task<(string? testo, string? errore)> TestoConEsito(Database db, string percorso, object corpo)
    {
        var chiave = Strumenti.Leggi(db).GetValueOrDefault("evviria_chiave");
        if (string.IsNullOrWhiteSpace(chiave)) return (null, "Collega il programma a EvviRia: Impostazioni → Collegamento a EvviRia");
        using var msg = new HttpRequestMessage(HttpMethod.Post, Indirizzo() + percorso)
        {
            Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json"),
        };
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", chiave.Trim());
        try
        {
            // A limit of 25 seconds, well below the client's four minutes. The cancellation
            // arrives as TaskCanceledException and becomes the timeout message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            using var r = await Http.SendAsync(msg, cts.Token);
            var risposta = await r.Content.ReadAsStringAsync();
            if (!r.IsSuccessStatusCode)
            {
                string? motivo = null;
                try { using var corpoErrore = JsonDocument.Parse(risposta); motivo = corpoErrore.RootElement.TryGetProperty("errore", out var e) ? e.GetString() : null; } catch (JsonException) { }
                // The service's own "errore" text is shown only for 429 and unlisted statuses.
                // 400, 401 and 403 always get the fixed local wording. A body that is not JSON
                // just leaves motivo null.
                var descrizione = r.StatusCode switch
                {
                    System.Net.HttpStatusCode.BadRequest => "Il servizio AI non ha accettato la richiesta: genera il testo dal pulsante del designer senza modificarne le istruzioni",
                    System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => "La chiave di collegamento a EvviRia non è valida o è stata disattivata: controlla Impostazioni → Collegamento a EvviRia",
                    System.Net.HttpStatusCode.TooManyRequests => motivo ?? "Limite giornaliero dei testi AI raggiunto: riprova domani",
                    _ => motivo ?? "Il servizio AI non ha risposto, riprova tra poco",
                };
                return (null, descrizione);
            }
            using var doc = JsonDocument.Parse(risposta);
            var testo = doc.RootElement.TryGetProperty("testo", out var t) ? t.GetString() : null;
            // A missing or whitespace-only "testo" counts as a failure, so callers never receive
            // an empty string.
            return string.IsNullOrWhiteSpace(testo) ? (null, "Il servizio AI non ha restituito testo, riprova") : (testo, null);
        }
        catch (TaskCanceledException) { return (null, "Il servizio AI non ha risposto in tempo: controlla la connessione a internet e riprova"); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException) { return (null, "Servizio AI non raggiungibile: controlla la connessione a internet"); }
    }

    static async Task<string> Corpo(HttpRequest req)
    {
        using var letto = new StreamReader(req.Body, Encoding.UTF8);
        return await letto.ReadToEndAsync();
    }

    // Chiamata verso il servizio AI di EvviRia per gli endpoint interni tra prodotti:
    // usa la chiave della maestra e, se serve, non fallisce per un timeout lungo.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };

    /// <summary>
    /// Status 0 means no key is saved, with every other field null. 504 means the attesa or client
    /// timeout ran out, and 503 means the connection failed. Any other value is the real HTTP
    /// status with the raw body. errore is set only for unsuccessful responses with a JSON "errore"
    /// field.
    /// </summary>
    public static async Task<(int stato, byte[]? corpo, string? tipo, string? errore)> Chiama(Database db, HttpMethod metodo, string percorso, HttpContent? contenuto, TimeSpan? attesa = null)
    {
        var chiave = Strumenti.Leggi(db).GetValueOrDefault("evviria_chiave");
        if (string.IsNullOrWhiteSpace(chiave)) return (0, null, null, null);
        // The content belongs to the message and is disposed with it.
        using var msg = new HttpRequestMessage(metodo, Indirizzo() + percorso) { Content = contenuto };
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", chiave.Trim());
        try
        {
            // Without attesa, only the client's four-minute timeout applies.
            using var cts = attesa == null ? null : new CancellationTokenSource(attesa.Value);
            using var risposta = await Http.SendAsync(msg, cts?.Token ?? CancellationToken.None);
            var corpo = await risposta.Content.ReadAsByteArrayAsync();
            string? errore = null;
            if (!risposta.IsSuccessStatusCode)
                try { using var corpoErrore = JsonDocument.Parse(corpo); errore = corpoErrore.RootElement.TryGetProperty("errore", out var e) ? e.GetString() : null; } catch (JsonException) { }
            return (
                (int)risposta.StatusCode,
                corpo,
                risposta.Content.Headers.ContentType?.MediaType,
                errore
            );
        }
        catch (TaskCanceledException) { return (504, null, null, null); }
        catch (HttpRequestException) { return (503, null, null, null); }
    }

    // Chiamata con corpo JSON e risposta JSON (es. preventivo): stringa JSON nel corpo,
    // nodo JSON di risposta. stato = 0 significa chiave assente.
    public static async Task<(int stato, JsonNode? nodo)> ChiamaJson(Database db, HttpMethod metodo, string percorso, object? corpo = null)
    {
        var (stato, contenuto, _, errore) = await Chiama(
            db, metodo, percorso,
            corpo is null ? null : new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json"),
            null
        );
        // Only a missing key gives 0. Other statuses are kept even when the body does not parse,
        // in which case the node is null.
        if (stato == 0) return (0, null);
        try { return (stato, JsonNode.Parse(contenuto!)); } catch (JsonException) { return (stato, null); }
    }

    // Inoltra libero al servizio AI di EvviRia:
    // il frontend legge stato/wallet/movimenti e conferma il ritocco AI.
    static async Task<IResult> Inoltra(Database db, HttpMethod metodo, string percorso, string? corpo, string? chiave = null)
    {
        // An explicit key from prova-chiave wins over the saved one. With neither, the answer is
        // 412 and nothing is sent.
        chiave ??= Strumenti.Leggi(db).GetValueOrDefault("evviria_chiave");
        if (string.IsNullOrWhiteSpace(chiave)) return Results.Json(Pratiche.Errore("Collega il programma a EvviRia: Impostazioni → Collegamento a EvviRia"), statusCode: 412);
        using var msg = new HttpRequestMessage(metodo, Indirizzo() + percorso);
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", chiave.Trim());
        if (corpo != null) msg.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
        try
        {
            using var risposta = await Http.SendAsync(msg);
            var testo = await risposta.Content.ReadAsStringAsync();
            // The service status is passed through so the frontend sees its errors as they are. An
            // empty body becomes "{}" so the frontend can always parse JSON.
            return Results.Content(string.IsNullOrEmpty(testo) ? "{}" : testo, "application/json", Encoding.UTF8, (int)risposta.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Results.Json(Pratiche.Errore("Serve internet per il ritocco AI e il portafoglio: controlla la connessione e riprova."), statusCode: 503);
        }
    }
}
