// SOSTITUTO LOCALE (stand-in) dei server EvviRia che VelleLor chiama: non è il servizio vero.
// Questo file: licenze (rifiutano sempre), servizio AI (portafoglio in memoria, testi fatti da ciò
// che arriva), versioni, magazzino (rimanda ciò che riceve) e l'assistente di aiuto.
// Il CDN dei santini sta in Santi.cs; documenti e modelli in Documenti.cs (i fogli in Fogli.cs);
// la casella dei telefoni in Casella.cs.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvviRia;

public static class EvviRiaLocale
{
    /// <summary>I file del sostituto (santini, pacchetto, versione), copiati accanto al programma.</summary>
    public static string Cartella => Path.Combine(AppContext.BaseDirectory, "evviria");

    private static readonly object Blocco = new();
    private static decimal _saldo = 20m;
    private static readonly List<object> Movimenti = new();

    /// <summary>Il sostituto su 127.0.0.1 alla porta data; i test lo avviano nel proprio processo.</summary>
    public static WebApplication Crea(string[] args, int porta)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls($"http://127.0.0.1:{porta}");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();

        // Chi chiama un servizio con la chiave deve presentarla (Bearer); licenze e assistente a parte.
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path;
            if (!p.StartsWithSegments("/licenza") && !p.StartsWithSegments("/assistente") && !p.StartsWithSegments("/studio")
                && !p.StartsWithSegments("/versione") && Bearer(ctx) is null)
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { errore = "Chiave di collegamento mancante" });
                return;
            }
            await next();
        });

        // ---- licenze: questo sostituto non apre mai una licenza ----
        app.MapPost("/licenza/{**resto}", () => Results.Json(new
        {
            errore = "Licenza non attiva: il sostituto locale di EvviRia non apre licenze né prove",
        }, statusCode: 401));

        // ---- servizio AI ----
        app.MapGet("/stato", () => { lock (Blocco) return Results.Ok(new { collegato = true, saldo = _saldo, costo_ritocco = Costo }); });
        app.MapGet("/movimenti", () => { lock (Blocco) return Results.Ok(new { saldo = _saldo, movimenti = Movimenti.ToList() }); });
        app.MapPost("/ritocco/preventivo", (JsonObject d) =>
        {
            lock (Blocco) return Results.Ok(new { costo = Costo, saldo = _saldo, sufficiente = _saldo >= Costo });
        });
        app.MapPost("/ritocco", (JsonObject d) =>
        {
            lock (Blocco)
            {
                if (_saldo < Costo) return Results.Json(new { errore = "Saldo insufficiente: ricarica il portafoglio" }, statusCode: 402);
                Movimento(-Costo, "Ritocco foto");
                // nessun ritocco qui: la foto torna com'è arrivata
                return Results.Ok(new { foto = d["foto"]?.DeepClone() ?? d["immagine"]?.DeepClone(), costo = Costo, saldo = _saldo });
            }
        });
        app.MapPost("/ricarica", (JsonObject d) =>
        {
            var importo = decimal.TryParse(d["importo"]?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : 0;
            if (importo <= 0 || importo > 1000) return Results.Json(new { errore = "Importo non valido" }, statusCode: 400);
            lock (Blocco)
            {
                Movimento(importo, "Ricarica");
                return Results.Ok(new { saldo = _saldo });
            }
        });
        app.MapGet("/indirizzi", (string? q) =>
        {
            var t = (q ?? "").Trim();
            string[] citta = { "00184 Roma RM", "20121 Milano MI", "80133 Napoli NA" };
            return Results.Ok(new { suggerimenti = citta.Select(c => new { indirizzo = $"{t}, {c}" }) });
        });
        app.MapPost("/testi/dedica", (JsonObject d) =>
            Results.Ok(new { testo = $"Con affetto e riconoscenza. ({d["prompt"]})" }));
        app.MapPost("/testi/frase-familiari", (JsonObject d) =>
            Results.Ok(new { testo = $"Ne danno il triste annuncio {d["fraseFamiliari"]}".Trim() }));

        // ---- versioni ----
        app.MapGet("/versione", () =>
        {
            var v = JsonNode.Parse(File.ReadAllText(Path.Combine(Cartella, "versione.json")))!;
            var nome = v["pacchetto"]!.GetValue<string>();
            var file = Path.Combine(Cartella, "pacchetti", nome);
            return Results.Ok(new
            {
                ultima = v["ultima"]!.GetValue<string>(),
                novita = v["novita"],
                completo = new { file = nome, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(), @byte = new FileInfo(file).Length },
            });
        });

        // ---- magazzino: rimanda quello che ha ricevuto ----
        app.Map("/gestionale/{**resto}", async (HttpContext ctx, string? resto) =>
        {
            using var r = new StreamReader(ctx.Request.Body);
            string Etichetta(string h) => Uri.UnescapeDataString(ctx.Request.Headers[h].ToString());
            return Results.Ok(new
            {
                metodo = ctx.Request.Method, percorso = "/gestionale/" + resto, query = ctx.Request.QueryString.Value,
                pc = Etichetta("X-Studio-Pc"), utente = Etichetta("X-Studio-Utente"), sede = Etichetta("X-Studio-Sede"),
                bearer = Bearer(ctx), corpo = await r.ReadToEndAsync(),
            });
        });

        // ---- assistente di aiuto: risponde all'ultima domanda della conversazione ----
        app.MapPost("/assistente/api/guida", (JsonNode conversazione) =>
        {
            var messaggi = conversazione["messaggi"] as JsonArray ?? new JsonArray();
            var ultima = messaggi.LastOrDefault()?["testo"]?.ToString() ?? "";
            return Results.Ok(new
            {
                testo = ultima.Length == 0 ? "Scrivimi la tua domanda su VelleLor."
                    : $"Hai chiesto: «{ultima}». Sono il sostituto locale dell'assistente: cerca la voce nel menu del programma "
                      + $"(messaggi nella conversazione: {messaggi.Count}).",
            });
        });

        Santi.Registra(app);
        Documenti.Registra(app);
        Casella.Registra(app);
        return app;
    }

    private const decimal Costo = 0.5m;

    private static void Movimento(decimal importo, string causale)
    {
        _saldo += importo;
        Movimenti.Add(new { data = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), causale, importo, saldo = _saldo });
    }

    public static string? Bearer(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is { } a && a.StartsWith("Bearer ") && a.Length > 7 ? a[7..] : null;
}
