using System.Net.Http.Headers;
using System.Text.Json;

namespace VelleLor.Server;

/// <summary>
/// Il magazzino smartphone.  Il magazzino vive sul
/// server evviria (i ricambi sono patrimonio di sede, condivisi): il
/// Gestionale LOCALE inoltra qui le chiamate, aggiungendo il collegamento
/// (chiave evviria + sede) e liberando lo smartphone dalle CORS del server.
/// Stessa soluzione a doppio livello degli audit: niente logica duplicata,
/// i dati restano dove serve che stiano.
/// </summary>
public static class Magazzino
{
    /// <summary>
    /// One client is shared by every forwarded call. A call that runs past two minutes ends as a
    /// TaskCanceledException, which the catch below turns into 503.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public static void Registra(WebApplication app, Database db)
    {
        // Map with no verb forwards every HTTP method. The catch-all path and the query string are
        // passed on unchanged.
        app.Map("/api/gestionale/{**resto}", async (HttpContext ctx, string resto) =>
        {
            var imp = Strumenti.Leggi(db);
            var chiave = imp.GetValueOrDefault("evviria_chiave");
            // A missing key is answered with 412 before any network call.
            if (string.IsNullOrWhiteSpace(chiave))
            {
                return Results.Json(Pratiche.Errore(
                    "Collega il programma a EvviRia: Impostazioni → Collegamento a EvviRia"),
                    statusCode: 412);
            }
            var url = AiEvviria.IndirizzoAttuale() + "/gestionale/" + resto + ctx.Request.QueryString.ToString();
            using var msg = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), url);
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", chiave.Trim());
            // etichette del registro: PC, utente applicazione,
            // sede_id — colonna «account» del registro evviria
            msg.Headers.Add("X-Studio-Pc", Uri.EscapeDataString(Environment.MachineName));
            // The header values are escaped so that non-ASCII machine or user names stay valid. A
            // missing sede_id is sent as an empty value.
            msg.Headers.Add("X-Studio-Utente", Uri.EscapeDataString(Utenti.NomePerRegistro(ctx)));
            msg.Headers.Add("X-Studio-Sede", Uri.EscapeDataString(imp.GetValueOrDefault("sede_id") ?? ""));
            // A body is forwarded only when it has a length or a Content-Type, so a plain GET goes
            // out with no content.
            if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.ContentType.Count > 0)
            {
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                msg.Content = new ByteArrayContent(ms.ToArray());
                // TryAddWithoutValidation passes the client's Content-Type on verbatim, even when
                // it does not parse.
                if (ctx.Request.ContentType is { } ct)
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
            }
            try
            {
                using var r = await Http.SendAsync(msg);
                var b = await r.Content.ReadAsByteArrayAsync();
                var ct2 = r.Content.Headers.ContentType?.ToString() ?? "application/json";
                if (ct2.StartsWith("image/"))
                {
                    // photoId = sha256 del contenuto: titolo aggiornato
                    // (hash nuovo), altrimenti resta in cache
                    ctx.Response.Headers.CacheControl = "private, max-age=86400";
                }
                // lo scarico CSV porta il nome del file: il giro segue il server
                var disposizione = r.Content.Headers.ContentDisposition;
                if (disposizione is not null)
                    ctx.Response.Headers.ContentDisposition = disposizione.ToString();
                // The upstream status, including error codes, reaches the phone unchanged. Status
                // and type must be set before the body is written.
                ctx.Response.StatusCode = (int)r.StatusCode;
                ctx.Response.ContentType = ct2;
                await ctx.Response.Body.WriteAsync(b);
                // The response has already been written, so nothing more is added.
                return Results.Empty;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return Results.Json(
                    Pratiche.Errore("Il magazzino è sul server EvviRia: serve internet. Controlla la connessione e riprova."),
                    statusCode: 503);
            }
        });
    }
}
