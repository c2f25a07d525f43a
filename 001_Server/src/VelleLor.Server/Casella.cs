/*
 * Connects this PC's local database to a remote mailbox service that the phones use. Registra maps
 * routes that relay phone-management calls through Proxy. It also starts a loop that calls Giro
 * every 15 seconds. Giro fetches pending messages and passes each one to Applica, which checks the
 * sender's permission, cleans the fields with Campi and creates or updates a record or stores
 * files. Giro posts each outcome back, then calls InviaRiepilogo to push a summary and any missing
 * photos. Every remote call sends the stored key as a Bearer header, and Stato, the summary timer
 * and the last summary fingerprint are static state shared by all callers.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

/// <summary>
/// Gancio col casellario di EvviRia: il PC prende le richieste dei telefoni,
/// salva le pratiche e restituisce l'esito.
/// Il segreto sta nell'intestazione Authorization (mai nell'indirizzo).
/// </summary>
public static class Casella
{
    /// <summary>
    /// One client serves every remote call. When the two-minute timeout expires it throws
    /// TaskCanceledException, which the callers treat the same as a lost connection.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// A one-slot gate: Giro takes it with a zero wait, so a manual sync that arrives while the
    /// loop is running returns 0 at once instead of queuing behind it.
    /// </summary>
    static readonly SemaphoreSlim GiroInCorso = new(1, 1);
    /// <summary>
    /// Readable connection status. Giro and the background loop write it, and the stato and
    /// sincronizza routes return it.
    /// </summary>
    public static string Stato { get; private set; } = "non collegato";

    /// <summary>
    /// A null naming policy keeps property names exactly as written, such as utente_id or permessi,
    /// when anonymous objects and dictionaries are serialised.
    /// </summary>
    static readonly JsonSerializerOptions Js = new() { PropertyNamingPolicy = null };

    /// <summary>Tipo di messaggio → area dell'utente che manda (validazione sul PC).</summary>
    static readonly Dictionary<string, string> AreaMessaggio = new()
    {
        ["nuova_pratica"] = "pratiche", ["modifica_pratica"] = "pratiche",
        ["foto"] = "foto", ["allegato"] = "documenti",
    };

    /// <summary>
    /// Must run before the app starts serving. The loop started here runs for the life of the
    /// process and turns any exception into Stato text, so one bad run never stops later ones.
    /// </summary>
    public static void Registra(WebApplication app, Database db)
    {
        // The remote status code and JSON body come back to the caller unchanged.
        app.MapGet("/api/telefoni", async () => await Proxy(db, HttpMethod.Get, "/casella/dispositivi"));
        app.MapPost("/api/telefoni/abbina", async (HttpContext ctx) =>
        {
            string? uid = null;
            // A missing or zero Content-Length leaves uid null, so the request is treated as
            // naming no user.
            if (ctx.Request.ContentLength > 0)
            {
                var b = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
                uid = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("utente_id", out var u)
                    ? u.GetString() : null;
            }
            object? dati = null;
            // When local users are required, pairing needs an active user with a matching id;
            // otherwise utente is sent as null.
            if (Utenti.Richiesto(db))
            {
                var scelto = Utenti.Tutti(db).FirstOrDefault(x => x.id == uid && x.attivo);
                // An unknown or inactive id fails here with 400, before any remote call is made.
                if (scelto == null)
                    return Results.BadRequest(Pratiche.Errore("Scegli l'utente a cui dare il telefono"));
                dati = new { id = scelto.id, nome = scelto.nome, ruolo = scelto.ruolo, permessi = scelto.permessi };
            }
            return await Proxy(db, HttpMethod.Post, "/casella/abbina", new { utente = dati });
        });
        // Escaping keeps an id that contains slashes or spaces inside a single path segment.
        app.MapPost("/api/telefoni/{id}/revoca", async (string id) =>
            await Proxy(db, HttpMethod.Post, $"/casella/dispositivi/{Uri.EscapeDataString(id)}/revoca"));
        app.MapPost("/api/telefoni/sincronizza", async () =>
        {
            // Resetting the timer makes this run send the summary even if 45 seconds have not
            // passed. It is still skipped if its fingerprint matches the last one accepted.
            _prossimoRiepilogo = DateTime.MinValue;
            // Also returns 0 when another run already holds the gate.
            int n = await Giro(db);
            return Results.Ok(new { presi = n, stato = Stato });
        });
        app.MapGet("/api/telefoni/stato", () => Results.Ok(new { stato = Stato }));

        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(8));
            while (true)
            {
                // Giro handles network errors itself. Other failures, such as malformed JSON from
                // the server, end up here as "errore: ..." text.
                try { await Giro(db); }
                catch (Exception e) { Stato = "errore: " + e.Message; }
                await Task.Delay(TimeSpan.FromSeconds(15));
            }
        });
    }

    /// <summary>La copia locale della chiave che collega questo PC al casellario.</summary>
    static string? Chiave(Database db)
    {
        // A missing or empty setting gives null, which every caller reads as "not connected";
        // otherwise the value is trimmed.
        var k = Strumenti.Leggi(db).GetValueOrDefault("evviria_chiave");
        return string.IsNullOrEmpty(k) ? null : k.Trim();
    }

    static HttpRequestMessage Richiesta(string chiave, HttpMethod m, string percorso)
    {
        // The base address is read on each request, so a change applies from the next call.
        var r = new HttpRequestMessage(m, AiEvviria.IndirizzoAttuale() + percorso);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", chiave);
        r.Headers.Add("X-Studio-Versione", StudioServer.Versione);
        return r;
    }

    /// <summary>
    /// Returns 412 when there is no key and 503 on a network failure or timeout. Otherwise it
    /// relays the remote body as JSON with the remote status code.
    /// </summary>
    static async Task<IResult> Proxy(Database db, HttpMethod m, string percorso, object? corpo = null)
    {
        string? chiave = Chiave(db);
        if (chiave == null)
            return Results.Json(Pratiche.Errore("Collega il programma a EvviRia: Impostazioni → Collegamento a EvviRia"), statusCode: 412);
        try
        {
            using var r = Richiesta(chiave, m, percorso);
            if (corpo != null)
                r.Content = new StringContent(JsonSerializer.Serialize(corpo, Js), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(r);
            string dati = await resp.Content.ReadAsStringAsync();
            return Results.Content(dati, "application/json", statusCode: (int)resp.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            return Results.Json(Pratiche.Errore("Serve internet per collegare i telefoni"), statusCode: 503);
        }
    }

    /// <summary>Porta al casellario l'utente e i suoi permessi (informazione, non sicurezza).</summary>
    public static async Task AggiornaUtente(Database db, Utenti.Utente u)
    {
        // Does nothing without a key. Network failures are swallowed, so saving a user locally
        // never depends on being online.
        string? chiave = Chiave(db);
        if (chiave == null) return;
        try
        {
            using var r = Richiesta(chiave, HttpMethod.Put, "/casella/utente");
            r.Content = new StringContent(JsonSerializer.Serialize(new { u.id, u.nome, u.ruolo, u.permessi, u.attivo }, Js),
                Encoding.UTF8, "application/json");
            // The response is disposed without checking its status.
            using var _ = await Http.SendAsync(r);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException) { }
    }

    /// <summary>Un giro: messaggi in attesa → pratica/foto/file → esito; poi elenco e foto.</summary>
    public static async Task<int> Giro(Database db)
    {
        string? chiave = Chiave(db);
        if (chiave == null) { Stato = "non collegato"; return 0; }
        // The gate is taken before the try block, so the finally block only releases it after it
        // was actually acquired.
        if (!await GiroInCorso.WaitAsync(0)) return 0;
        try
        {
            // pratiche appena create → pratica_app_id del telefono in attesa → id qui
            var nuove = new Dictionary<long, string>();
            int presi = 0;
            using (var r = await Http.SendAsync(Richiesta(chiave, HttpMethod.Get, "/casella/messaggi")))
            {
                // A non-success status ends the run before any summary is sent; the finally block
                // still releases the gate.
                if (!r.IsSuccessStatusCode) { Stato = $"server: {(int)r.StatusCode}"; return 0; }
                var lista = JsonNode.Parse(await r.Content.ReadAsStringAsync());
                // If the messaggi array is missing, the loop runs zero times.
                foreach (var m in lista?["messaggi"]?.AsArray() ?? new JsonArray())
                {
                    if (m == null) continue;
                    // nuove lives for the whole batch, so a later message can reach a record
                    // created earlier in the same run. For example, a nuova_pratica with
                    // pratica_app_id 7 creates local record X, and a following foto with
                    // pratica_app_id 7 and no pratica field is stored under X.
                    var esito = await Applica(db, chiave, m, nuove);
                    var risposta = new JsonObject
                    {
                        ["ok"] = esito.ok, ["pratica"] = esito.pratica,
                        ["numero"] = esito.numero, ["errore"] = esito.errore,
                    };
                    // An outcome is posted for every message, failed or not. The message id must
                    // be present, or GetValue throws.
                    using var invioEsito = Richiesta(chiave, HttpMethod.Post,
                        $"/casella/messaggi/{Uri.EscapeDataString(m["id"]!.GetValue<string>())}/esito");
                    invioEsito.Content = new StringContent(risposta.ToJsonString(), Encoding.UTF8, "application/json");
                    using var _ = await Http.SendAsync(invioEsito);
                    // Counts messages processed, whatever the outcome POST returned.
                    presi++;
                }
            }
            // Any processed message forces a fresh summary now, so phones see the new numbers and
            // records straight away.
            if (presi > 0) _prossimoRiepilogo = DateTime.MinValue;
            if (DateTime.Now >= _prossimoRiepilogo)
            {
                await InviaRiepilogo(db, chiave);
                // With the 15-second loop, an unforced summary goes out on roughly every third or
                // fourth run.
                _prossimoRiepilogo = DateTime.Now.AddSeconds(45);
            }
            Stato = "collegato";
            return presi;
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            // Only network errors and timeouts are mapped here. Other exceptions propagate to the
            // caller after the gate is released.
            Stato = "senza internet";
            return 0;
        }
        finally { GiroInCorso.Release(); }
    }

    /// <summary>
    /// Returns whether it worked, the local record id, the number (only for new records) and an
    /// error text for the phone.
    /// </summary>
    static async Task<(bool ok, string? pratica, string? numero, string? errore)> Applica(
        Database db, string chiave, JsonNode m, Dictionary<long, string> nuove)
    {
        string? tipo = m["tipo"]?.GetValue<string>();
        var dati = m["dati"] as JsonObject ?? new JsonObject();
        // A missing pratica_app_id becomes 0, so every message without one shares key 0 in nuove.
        long paId = m["pratica_app_id"]?.GetValue<long>() ?? 0;
        // An explicit pratica field wins. The nuove lookup only finds records created earlier in
        // the current run.
        string? praticaId = m["pratica"]?.GetValue<string>() ?? (nuove.TryGetValue(paId, out var n) ? n : null);
        string disp = m["dispositivo"]?.GetValue<string>() ?? "telefono";

        // Permesso dell'utente che manda, letto al momento; con gli utenti sul PC un messaggio senza utente non passa.
        string? uid = m["utente_id"]?.GetValue<string>();
        // The check covers only the types listed in AreaMessaggio, and only when the message names
        // a user or local users are required. Unknown types skip it and fall to the default case.
        if ((uid != null || Utenti.Richiesto(db)) && tipo != null && AreaMessaggio.TryGetValue(tipo, out var area))
        {
            var u = Utenti.Tutti(db).FirstOrDefault(x => x.id == uid);
            // The user must exist and be active. The foto and documenti areas are also open to
            // anyone with pratiche permission: a user with only pratiche may send an allegato,
            // while a user with only foto may not.
            bool consentito = u is { attivo: true } && (Utenti.Puo(u, area)
                || (area is "foto" or "documenti" && Utenti.Puo(u, "pratiche")));
            if (!consentito)
                return (false, praticaId, null, $"{disp} non ha il permesso per {Utenti.NomeArea(area)}");
        }

        // --- pratica nuova ---
        if (tipo == "nuova_pratica")
        {
            var campi = Campi(dati["campi"] as JsonObject, null, out var scartati);
            // Rejected fields are appended to the note, so nothing the phone sent is lost. For
            // example, note "x" becomes "x", a newline, then the correction line listing each
            // rejected field.
            if (scartati.Count > 0)
                campi["note"] = (campi.TryGetValue("note", out var nota) ? $"{nota}\n" : "") +
                    $"Dal telefono, da correggere: {string.Join("; ", scartati)}";
            var (id, errori) = Pratiche.CreaDa(db, JsonSerializer.SerializeToElement(campi, Js));
            // On failure nuove is not updated, so later messages for the same phone record get
            // "Pratica non trovata".
            if (id == null) return (false, null, null, "Pratica non creata: " + string.Join("; ", errori.Values));
            // Overwrites any earlier mapping for the same phone id.
            nuove[paId] = id;
            using var c = db.Apri();
            // The number is read back after creation so it can be returned to the phone.
            return (true, id, Pratiche.Leggi(c, id)?["numero"] as string, null);
        }

        // Every other type, unknown ones included, passes through here. An unknown type with no
        // resolvable record therefore reports "not found" instead of the default message.
        if (praticaId == null) return (false, null, null, "Pratica non trovata sul PC");
        using (var c = db.Apri())
            if (Pratiche.Leggi(c, praticaId) == null) return (false, null, null, "Pratica eliminata sul PC");

        switch (tipo)
        {
            // --- modifica di una pratica esistente ---
            case "modifica_pratica":
            {
                Dictionary<string, object?> attuale;
                // The current values are passed to Campi so validation can account for existing
                // data; their note is also used for the append below.
                using (var c = db.Apri()) attuale = Pratiche.Leggi(c, praticaId)!;
                var nuovi = Campi(dati["campi"] as JsonObject, attuale, out var scartati);
                if (scartati.Count > 0)
                {
                    string? vecchia = attuale.GetValueOrDefault("note") as string;
                    // The old note plus the correction list replaces any note sent in the same
                    // message.
                    nuovi["note"] = (string.IsNullOrEmpty(vecchia) ? "" : vecchia + "\n") +
                        $"Dal telefono, da correggere: {string.Join("; ", scartati)}";
                }
                var r = Pratiche.Aggiorna(db, praticaId, JsonSerializer.SerializeToElement(nuovi, Js));
                // Any result with status 400 or above counts as failure. Results without a status
                // code count as success.
                return r is Microsoft.AspNetCore.Http.IStatusCodeHttpResult { StatusCode: >= 400 }
                    ? (false, praticaId, null, "Modifica non salvata") : (true, praticaId, null, null);
            }

            // --- foto e documenti ---
            case "foto" or "allegato":
            {
                int fatti = 0;
                // Each file is downloaded separately, by message id and file name.
                foreach (var f in m["file"]?.AsArray() ?? new JsonArray())
                {
                    string nome = f!["nome"]!.GetValue<string>();
                    byte[]? contenuto;
                    using (var r = await Http.SendAsync(Richiesta(chiave, HttpMethod.Get,
                        $"/casella/messaggi/{Uri.EscapeDataString(m["id"]!.GetValue<string>())}/file/{Uri.EscapeDataString(nome)}")))
                    {
                        // A failed download is skipped. The message fails only if no file at all
                        // is stored.
                        if (!r.IsSuccessStatusCode) continue;
                        contenuto = await r.Content.ReadAsByteArrayAsync();
                    }
                    if (tipo == "foto")
                    {
                        // Only counted when SalvaBytes returns non-null.
                        if (Foto.SalvaBytes(db, praticaId, contenuto) != null) fatti++;
                    }
                    else
                    {
                        // A missing or unlisted document type falls back to "altro".
                        string cat = (dati["tipo_documento"]?.GetValue<string>()) switch
                        {
                            "ci_defunto" => "ci_defunto", "ci_dichiarante" => "ci_dichiarante", "delega" => "delega",
                            _ => "altro"
                        };
                        string mime = f["mime"]?.GetValue<string>() ?? "application/octet-stream";
                        string titolo = cat switch
                        {
                            "ci_defunto" => "Documento del defunto",
                            "ci_dichiarante" => "Documento del dichiarante",
                            "delega" => "Delega",
                            _ => "Documento"
                        };
                        using var c = db.Apri();
                        // The title names the sender's device, for example "Delega (da telefono)"
                        // when no dispositivo was given. It is counted once the call completes,
                        // whatever it returns.
                        await Documenti.SalvaAllegato(db, c, praticaId, cat, $"{titolo} (da {disp})",
                            contenuto, mime, "app");
                        fatti++;
                    }
                }
                // One stored file is enough for success. An empty or missing file list gives "File
                // non leggibile".
                return fatti > 0 ? (true, praticaId, null, null) : (false, praticaId, null, "File non leggibile");
            }
            default:
                return (false, praticaId, null, "Tipo di messaggio non previsto");
        }
    }

    /// <summary>I campi del telefono accettati; quelli scartati tornano indietro perché il telefono li corregga.</summary>
    static Dictionary<string, object?> Campi(JsonObject? da, Dictionary<string, object?>? esistente, out List<string> scartati)
    {
        scartati = [];
        var pulito = new Dictionary<string, object?>();
        foreach (var (chiave, v) in da ?? new JsonObject())
        {
            // Only keys in CampiModificabili are kept, and null values are dropped.
            if (!Pratiche.CampiModificabili.Contains(chiave) || v == null) continue;
            // Non-string values keep their JSON text: the number 5 becomes "5" and true becomes
            // "true".
            string valore = v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
            // Blank values are omitted, and the rest are trimmed.
            if (!string.IsNullOrWhiteSpace(valore)) pulito[chiave] = valore.Trim();
        }
        // i campi che non passano la validazione si tolgono e si riprova, al massimo tre volte;
        // l'operatore li sistema poi sul posto.
        for (int giri = 0; giri < 3; giri++)
        {
            // Each pass revalidates the whole set; errors are keyed by field code.
            var errori = Pratiche.Valida(JsonSerializer.SerializeToElement(pulito, Js), esistente).errori;
            if (errori.Count == 0) break;
            foreach (var (codice, motivo) in errori)
            {
                // A failing field is removed and recorded with its value and reason. On a new
                // record, an error about a missing cognome or nome inserts a placeholder so the
                // next pass can succeed. After three passes the set is returned even if errors
                // remain.
                if (pulito.Remove(codice, out var tolto)) scartati.Add($"{codice} = {tolto} ({motivo})");
                else if (esistente == null)
                    // su una pratica nuova nome e cognome servono comunque: diventano un segnaposto.
                    if (codice is "cognome" or "nome") pulito[codice] = "(da completare)";
            }
        }
        return pulito;
    }

    /// <summary>
    /// Fingerprint of the last summary the server accepted. It is kept only in memory, so the first
    /// summary after a restart is always sent.
    /// </summary>
    static string? _ultimoRiepilogo;
    /// <summary>
    /// MinValue means a summary is due now.
    /// </summary>
    static DateTime _prossimoRiepilogo = DateTime.MinValue;

    /// <summary>Manda il riepilogo (agenzia, pratiche aperte e degli ultimi 90 giorni, foto)
    /// salvo quando è identico all'ultimo: niente scritture inutili.</summary>
    static async Task InviaRiepilogo(Database db, string chiave)
    {
        try
        {
            var pratiche = new JsonArray();
            var foto = new List<(string id, string file)>();
            using (var c = db.Apri())
            using (var cmd = c.CreateCommand())
            {
                // The p. prefix is added to each column in CampiRiepilogo, and foto_file is
                // appended last at index CampiRiepilogo.Length. The LEFT JOIN keeps records
                // without a photo. Rows are open records or ones updated in the last 90 days,
                // newest created first, up to 200.
                cmd.CommandText = $"SELECT p.{string.Join(", p.", CampiRiepilogo)}, f.file AS foto_file " +
                    "FROM pratiche p LEFT JOIN foto f ON f.id = p.foto_principale\n" +
                    "WHERE p.deleted = 0 AND (p.stato = 'aperta' OR p.updated_at >= $da) " +
                    "ORDER BY p.created_at DESC LIMIT 200";
                // The cutoff is a yyyy-MM-dd string, compared as text with updated_at.
                cmd.Parameters.AddWithValue("$da", DateTime.Now.AddDays(-90).ToString("yyyy-MM-dd"));
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var j = new JsonObject();
                    for (int i = 0; i < CampiRiepilogo.Length; i++)
                        if (!r.IsDBNull(i)) j[CampiRiepilogo[i]] = r.GetValue(i)?.ToString();
                    j["creato"] = j["created_at"]?.GetValue<string>();
                    var fu = j["funerale_data"];
                    // A date D and a time T give "D T"; without a time, only the date is sent.
                    if (fu != null) j["funerale"] = fu.GetValue<string>() + (j["funerale_ora"] is var fo && fo != null ? " " + fo.GetValue<string>() : "");
                    var idf = j["foto_principale"]?.GetValue<string>();
                    // A photo is listed only when the record names a main photo and the join found
                    // a file for it.
                    if (idf != null && !r.IsDBNull(CampiRiepilogo.Length))
                    {
                        j["foto"] = new JsonArray(new JsonObject { ["id"] = idf, ["principale"] = true });
                        foto.Add((idf, r.GetString(CampiRiepilogo.Length)));
                    }
                    pratiche.Add(j);
                }
                // ogni pratica con i suoi documenti (nome e tipo; il file resta in locale)
                foreach (var j in pratiche)
                {
                    // One extra query per record, up to 200 in total. Each returns at most the 20
                    // newest attachments, with labels and types only.
                    using var cmd2 = c.CreateCommand();
                    cmd2.CommandText = "SELECT tipo, nome, created_at FROM pratica_allegati " +
                                       "WHERE pratica_id = $p AND deleted = 0 ORDER BY created_at DESC LIMIT 20";
                    cmd2.Parameters.AddWithValue("$p", j!["id"]!.GetValue<string>());
                    using var r2 = cmd2.ExecuteReader();
                    var all = new JsonArray();
                    while (r2.Read())
                        all.Add(new JsonObject { ["tipo"] = r2.GetString(0), ["etichetta"] = r2.GetString(1),
                                                 ["creato"] = r2.GetString(2) });
                    j["allegati"] = all;
                }
            }
            // le foto che il casellario non ha ancora si mandano (al massimo 30 per giro)
            try
            {
                using var r = await Http.SendAsync(Richiesta(chiave, HttpMethod.Get, "/casella/foto"));
                // If the listing fails, every candidate photo is treated as missing on the server.
                HashSet<string> presenti = r.IsSuccessStatusCode
                    ? JsonNode.Parse(await r.Content.ReadAsStringAsync())?["foto"]?.AsArray().Select(x => x!.GetValue<string>()).ToHashSet() ?? new HashSet<string>()
                    : new HashSet<string>();
                // At most 30 uploads per run; the rest go on later runs.
                foreach (var (id, file) in foto.Where(f => !presenti.Contains(f.id)).Take(30))
                {
                    var pfile = Path.Combine(db.FotoDir, file);
                    // Files missing on disk are skipped.
                    if (!File.Exists(pfile)) continue;
                    using var put = Richiesta(chiave, HttpMethod.Post, "/casella/foto/" + Uri.EscapeDataString(id));
                    put.Content = new ByteArrayContent(await File.ReadAllBytesAsync(pfile));
                    using var _ = await Http.SendAsync(put);
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException) { }

            string corpo = new JsonObject
            {
                ["agenzia"] = new JsonObject { ["nome"] = Strumenti.Leggi(db).GetValueOrDefault("agenzia_nome") ?? "VelleLor" },
                ["pratiche"] = pratiche,
            }.ToJsonString();
            // SHA-256 hex of the exact JSON text, so any changed value or field order changes the
            // fingerprint.
            string impronta = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(corpo)));
            if (impronta == _ultimoRiepilogo) return;

            using var invio = Richiesta(chiave, HttpMethod.Put, "/casella/riepilogo");
            invio.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
            using var risposta = await Http.SendAsync(invio);
            if (risposta.IsSuccessStatusCode) _ultimoRiepilogo = impronta;
            // se non va, si riprova al prossimo giro (l'impronta non è salvata)
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException) { }
    }

    /// <summary>Le colonne del riepilogo.</summary>
    static readonly string[] CampiRiepilogo =
        ["id", "numero", "stato", "cognome", "nome", "sesso", "data_nascita",
         "luogo_nascita", "provincia_nascita", "codice_fiscale", "residenza_indirizzo",
         "data_decesso", "ora_decesso", "luogo_decesso",
         "funerale_data", "funerale_ora", "chiesa", "destinazione", "sepoltura", "rito", "sala",
         "note", "documento_numero",
         // i dati del dichiarante
         "dichiarante_cognome", "dichiarante_nome", "dichiarante_parentela",
         "dichiarante_telefono", "dichiarante_email", "dichiarante_codice_fiscale",
         "dichiarante_data_nascita", "dichiarante_luogo_nascita", "dichiarante_provincia_nascita",
         "dichiarante_residenza_indirizzo", "dichiarante_documento_numero",
         "foto_principale", "created_at"];
}
