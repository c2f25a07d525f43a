using System.Data.Common;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

/// <summary>
/// La licenza di questo programma.
///
///  - all'avvio il programma chiede al server l'apertura di una sessione e
///    tiene "questo computer è attivo"; ogni minuto un battito;
///  - se il server dice che gli attivi sono troppi, si vedono i computer
///    attivi e si può prendere il posto di uno di loro;
///  - a chiudere il programma la sessione si chiude.
///
/// Se non c'è collegamento il programma continua a funzionare per un po' di
/// giorni dall'ultimo contatto riuscito, poi si ferma.
/// </summary>
public static class Licenza
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>Da quanto manca il collegamento prima di smettere di funzionare.</summary>
    private static readonly TimeSpan Tolleranza = TimeSpan.FromDays(3);

    // Stato in memoria, letto da tutti i percorsi: tenuto a mano da
    // Apri/Battito/Chiudi.
    private static readonly object Blocco = new();
    private static string _stato = "avvio";   // avvio | offline | accedi | ok | limite | chiusa | offline_scaduto
    private static string? _sessione;         // id della sessione di questo computer sul server
    private static string? _chiusaDa;         // chi ha chiuso la sessione (quando è caduta per conflitto)
    private static string? _messaggio;        // errore o avviso da leggere in schermata
    private static JsonElement? _attive;      // i computer con un posto, quando non ce n'è uno libero

    /// <summary>Lo stato attuale della licenza.</summary>
    public static string Stato => _stato;

    public static string Utente { get; set; } = "";

    // --- impostazioni locali ---

    private static void Scrivi(Database db, string k, string v)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO impostazioni(chiave, valore) VALUES ($k, $v) ON CONFLICT(chiave) DO UPDATE SET valore = $v";
        cmd.Parameters.AddWithValue("$k", k);
        cmd.Parameters.AddWithValue("$v", v);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// L'identificativo di questo computer (creato al primo avvio).
    /// </summary>
    private static string Uid(Database db)
    {
        var impostazioni = Strumenti.Leggi(db);
        string orDefault;
        var uid = impostazioni.TryGetValue("dispositivo_uid", out orDefault) ? orDefault : null;
        if (!string.IsNullOrEmpty(uid)) return uid;
        uid = Guid.NewGuid().ToString();
        Scrivi(db, "dispositivo_uid", uid);
        return uid;
    }

    /// <summary>Il nome di questo computer come lo vede il server.</summary>
    private static string NomePc() => Environment.MachineName is { Length: > 0 } nome ? nome : "PC";

    private static string? Chiave(Database db)
    {
        string orDefault;
        var k = Strumenti.Leggi(db).TryGetValue("evviria_chiave", out orDefault) ? orDefault : null;
        return string.IsNullOrEmpty(k) ? null : k.Trim();
    }

    // --- la parola con il server ---

    private static async Task<(int stato, JsonElement? json)> Chiama(Database db, string percorso, object corpo, string? chiave = null)
    {
        var base_ = AiEvviria.IndirizzoAttuale();
        using var msg = new HttpRequestMessage(HttpMethod.Post, base_ + percorso)
        {
            Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json"),
        };
        chiave ??= Chiave(db);
        if (!string.IsNullOrEmpty(chiave)) msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", chiave);
        try
        {
            using var r = await Http.SendAsync(msg);
            var testo = await r.Content.ReadAsStringAsync();
            JsonElement? j = null;
            try { j = JsonDocument.Parse(testo).RootElement.Clone(); } catch (JsonException) { }
            return ((int)r.StatusCode, j);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (0, null);
        }
    }

    private static string? Testo(JsonElement? j, string k) =>
        j is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>La data della prova e se è scaduta, come la dice il server.</summary>
    internal static void SalvaProva(Database db, JsonElement? j)
    {
        if (j is not ({ ValueKind: JsonValueKind.Object } o) || !o.TryGetProperty("prova_scade", out var scade)) return;
        Scrivi(db, "prova_scade", scade.ValueKind == JsonValueKind.String ? scade.GetString() ?? "" : "");
        Scrivi(db, "prova_scaduta", o.TryGetProperty("prova_scaduta", out var s) && s.ValueKind == JsonValueKind.True ? "1" : "");
    }

    private static void Riuscito(Database db) => Scrivi(db, "licenza_ultimo_ok", DateTime.UtcNow.ToString("o"));

    private static bool DentroTolleranza(Database db)
    {
        string orDefault;
        var ok = Strumenti.Leggi(db).TryGetValue("licenza_ultimo_ok", out orDefault) ? orDefault : null;
        return DateTime.TryParse(ok, null, DateTimeStyles.RoundtripKind, out var giorno)
            && DateTime.UtcNow - giorno.ToUniversalTime() < Tolleranza;
    }

    // --- l'apertura della sessione ---

    /// <summary>Apre la sessione di questo computer sul server.</summary>
    public static async Task Apri(Database db, string? forza = null)
    {
        if (Demo.Attiva) { _stato = "ok"; return; }
        if (Chiave(db) is null) { _stato = "accedi"; return; }
        var (stato, j) = await Chiama(db, "/licenza/sessione/apri", new { pc = Uid(db), nome = NomePc(), utente = Utente, forza });
        lock (Blocco)
        {
            _messaggio = Testo(j, "errore");
            switch (stato)
            {
                case 200:  // questo computer è attivo
                    _sessione = Testo(j, "sessione");
                    _stato = "ok";
                    _attive = null;
                    _chiusaDa = null;
                    Riuscito(db);
                    SalvaProva(db, j);
                    break;
                case 409:  // gli attivi sono troppi
                    if (j is { } fuori && fuori.TryGetProperty("limite", out var limite))
                    {
                        _stato = "limite";
                        _attive = fuori.TryGetProperty("attive", out var att) ? att.Clone() : null;
                    }
                    else _stato = "accedi";
                    break;
                case 401:  // il computer è stato rimosso, o la chiave è sparita
                    _stato = "accedi";
                    _sessione = null;
                    _messaggio = "Questo PC non è più collegato: entra di nuovo con email e password";
                    Scrivi(db, "evviria_chiave", "");
                    break;
                default:   // nessun collegamento
                    _stato = DentroTolleranza(db) ? "offline" : "offline_scaduto";
                    break;
            }
        }
    }

    /// <summary>
    /// Ogni minuto. Se la sessione non è stata aperta (all'avvio o senza
    /// collegamento) prova ad aprirla.
    /// </summary>
    private static async Task Battito(Database db)
    {
        if (Demo.Attiva) return;

        if (_stato is "offline" or "offline_scaduto" or "avvio") { await Apri(db); return; }
        if (_stato != "ok" || _sessione is null) return;
        var (stato, j) = await Chiama(db, "/licenza/sessione/battito", new { sessione = _sessione, utente = Utente });
        lock (Blocco)
        {
            switch (stato)
            {
                case 200:  // tutto ok
                    Riuscito(db);
                    SalvaProva(db, j);
                    break;
                case 410:   // chi era attivo è stato mandato via
                    _stato = "chiusa";
                    _chiusaDa = Testo(j, "chiusa_da");
                    _sessione = null;
                    _messaggio = Testo(j, "errore");
                    break;
                case 401:
                    _stato = "accedi";
                    _sessione = null;
                    Scrivi(db, "evviria_chiave", "");
                    break;
                default:    // nessun collegamento
                    if (stato == 0 && !DentroTolleranza(db)) _stato = "offline_scaduto";
                    break;
            }
        }
    }

    /// <summary>
    /// Scambia l'email salvata e la password con una chiave di questo
    /// computer. Se la password non è quella, niente.
    /// </summary>
    public static async Task<bool> VerificaPassword(Database db, string password)
    {
        string orDefault;
        var email = Strumenti.Leggi(db).TryGetValue("licenza_email", out orDefault) ? orDefault : null;
        if (string.IsNullOrEmpty(email)) return false;
        var (stato, j) = await Chiama(db, "/licenza/accedi", new { email, password, pc = Uid(db), nome = NomePc() }, chiave: "");
        if (stato != 200 || Testo(j, "token") is not { } chiave) return false;
        Scrivi(db, "evviria_chiave", chiave);
        return true;
    }

    /// <summary>
    /// Chiude la sessione all'uscita. L'attesa è di pochi secondi, per non
    /// trattenere la chiusura del programma.
    /// </summary>
    public static void Chiudi(Database db)
    {
        if (_sessione is null || Demo.Attiva) return;
        try { Chiama(db, "/licenza/sessione/chiudi", new { sessione = _sessione }).Wait(TimeSpan.FromSeconds(4)); } catch { }
        _sessione = null;
    }

    /// <summary>Se il programma deve stare fermo: licenza non aperta, o prova finita.</summary>
    public static bool Bloccato(Database db)
    {
        return !Demo.Attiva && (_stato is "avvio" or "accedi" or "limite" or "chiusa" or "offline_scaduto" || Prova.Stato(db).scaduta);
    }

    /// <summary>Lo stato che va alla schermata e ai percorsi delle licenze.</summary>
    public static object Info(Database db) => new
    {
        stato = Demo.Attiva ? "ok" : _stato,
        errore = _messaggio,
        attive = _attive,
        chiusaDa = _chiusaDa,
        pc = NomePc(),
        prova = Prova.Stato(db),
    };

    // --- il blocco a tutte le parti del programma ---

    /// <summary>Resta aperta in ogni caso: la schermata si rivolge a loro.</summary>
    private static bool Libera(string p) => p == "/api/stato" || p.StartsWith("/api/licenza")
        || p.StartsWith("/api/prova")
        || p.StartsWith("/api/accesso") || p == "/api/aggiornamento" || p.StartsWith("/api/guida");

    private static bool DaProteggere(string p) => p.StartsWith("/api/") || p.StartsWith("/admin/")
        || p.StartsWith("/grafica/") || p.StartsWith("/media/");

    public static void Usa(WebApplication app, Database db)
    {
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path.Value ?? "";
            if (!DaProteggere(p) || Libera(p) || !Bloccato(db))
            {
                await next();
                return;
            }
            if (p.StartsWith("/grafica/")) { ctx.Response.Redirect("/"); return; }
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { errore = "VelleLor non è attivo su questo PC", bloccato = true });
        });
    }

    // --- i percorsi ---

    public static void Registra(WebApplication app, Database db)
    {
        // Chi è e lo stato (resta aperto anche bloccato, vedi Libera).
        app.MapGet("/api/licenza", () => Results.Ok(Info(db)));

        // Tenere l'attivazione: apre la sessione, poi un battito al minuto.
        _ = Task.Run(async () =>
        {
            try { await Apri(db); }
            catch { _stato = "offline"; }
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(60));
                try { await Battito(db); } catch { }
            }
        });
        app.Lifetime.ApplicationStopping.Register(() => Chiudi(db));

        // --- apertura della sessione, anche prendendo il posto di un altro computer ---

        app.MapPost("/api/licenza/entra", async (JsonElement d) =>
        {
            var forza = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("forza", out var f) ? f.GetString() : null;
            await Apri(db, forza);
            return Results.Ok(Info(db));
        });

        // --- la parola con il server ---

        // Email e password: si ottiene la chiave di questo computer, si salva
        // e si apre la sessione.
        app.MapPost("/api/licenza/accedi", async (JsonElement d) =>
        {
            var email = (d.TryGetProperty("email", out var e) ? e.GetString() : null)?.Trim() ?? "";
            var password = d.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
            if (email.Length == 0 || password.Length == 0)
                return Results.BadRequest(Pratiche.Errore("Scrivi email e password"));
            var (stato, j) = await Chiama(db, "/licenza/accedi", new { email, password, pc = Uid(db), nome = NomePc() }, chiave: "");
            if (stato == 0) return Results.BadRequest(Pratiche.Errore("Nessuna connessione a internet: per il primo accesso serve internet"));
            if (stato != 200) return Results.BadRequest(Pratiche.Errore(Testo(j, "errore") ?? "Accesso non riuscito"));
            Scrivi(db, "evviria_chiave", Testo(j, "token")!);
            if (Testo(j, "agenzia") is { } nome && Strumenti.Leggi(db).GetValueOrDefault("agenzia_nome") is not ({ Length: > 0 })) Scrivi(db, "agenzia_nome", nome);
            Scrivi(db, "licenza_email", email);
            SalvaProva(db, j);
            Cifratura.ProvaOra(db);
            await Apri(db);
            return Results.Ok(Info(db));
        });

        // "Ho dimenticato la password": la richiesta passa al server.
        app.MapPost("/api/licenza/password-dimenticata", async (JsonElement d) =>
        {
            var email = (d.TryGetProperty("email", out var e) ? e.GetString() : null)?.Trim() ?? "";
            if (email.Length == 0) return Results.BadRequest(Pratiche.Errore("Scrivi la tua email"));
            var (stato, j) = await Chiama(db, "/licenza/password-dimenticata", new { email }, chiave: "");
            return stato == 200 ? Results.Ok(new { ok = true })
                : Results.BadRequest(Pratiche.Errore(stato == 0 ? "Nessuna connessione a internet" : Testo(j, "errore") ?? "Richiesta non riuscita"));
        });
    }
}
