/*
 * Runs the agency's document workflow over HTTP. It manages form templates (upload, analysis,
 * field mapping and checklist), fills them for a case, collects signatures on the PC or on a
 * paired tablet, and stores every resulting file as an encrypted attachment of the case. Analysis,
 * rendering, OCR and value extraction happen in the remote service: most handlers build a JSON
 * body from the template row plus request data, post it, and store what comes back. Template rows
 * live in modelli_moduli with their files under DataDir/documenti/modelli/{id}, and case files go
 * under documenti/pratiche/{case}. Tablet signing links the PC endpoints and the tablet endpoints
 * through two in-process dictionaries.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

/// <summary>File caricati dall'agenzia e compilazione guidata dei moduli funebri.
/// La scrittura sul modulo avviene sul documento originale (PDF o foto) nel servizio
/// EvviRia: i dati della pratica viaggiano nella richiesta e non vengono conservati lì.</summary>
public static class Documenti
{
    // Tipi di allegato ammessi per caricamento manuale
    public static readonly Dictionary<string, string> TipiAllegato = new()
    {
        ["modulo"] = "Modulo compilato",
        ["modulo_firmato"] = "Modulo firmato",
        ["ci_defunto"] = "Documento d'identità del defunto",
        ["ci_dichiarante"] = "Documento d'identità del dichiarante",
        ["ci_soggetto"] = "Documento d'identità (altra persona)",
        ["delega"] = "Delega",
        ["consenso_privacy"] = "Consenso privacy",
        ["altro"] = "Altro documento",
    };

    /// <summary>
    /// With a null naming policy, property names stay exactly as written in C#, so anonymous
    /// objects such as new { pratica_id = id } reach the service and the page scripts with their
    /// snake_case names unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Js = new() { PropertyNamingPolicy = null };

    /// <summary>I documenti standard EvviRia che l'agenzia può importare tra i propri modelli.</summary>
    public static readonly Predefinito[] Predefiniti =
    {
        new("delega", "Conferimento di mandato (delega)", "delega.pdf", 1, 10, null, new[] { "delega" },
            "Il familiare incarica l'agenzia del servizio funebre. Da firmare in ogni pratica."),
        new("generalita", "Generalità del defunto", "generalita.pdf", 1, 20, null, Array.Empty<string>(),
            "Dati anagrafici del defunto dichiarati dal familiare, con la sua firma."),
        new("consenso-privacy", "Consenso privacy e pagina in memoria", "consenso-privacy.pdf", 1, 30, null,
            new[] { "consenso_privacy" }, "Scelte della famiglia su pagina in memoria, portale e social, e trattamento dei dati."),
        new("cremazione", "Dichiarazione di volontà per la cremazione", "dichiarazione-cremazione.pdf", 1, 40, "cremazione", Array.Empty<string>(),
            "Resa dal coniuge o dai parenti (art. 47 DPR 445/2000, L. 130/2001). Solo per le cremazioni."),
        new("istanza", "Istanza di autorizzazione al trasporto salma", "istanza.pdf", 0, 50, null, Array.Empty<string>(),
            "Richiesta al Sindaco, firmata dall'agenzia."),
        new("verbale", "Verbale di chiusura feretro", "verbale.pdf", 0, 60, null, Array.Empty<string>(),
            "Compilato dal direttore tecnico alla chiusura del feretro."),
        new("scheda", "Scheda funerale", "scheda.pdf", 0, 70, null, Array.Empty<string>(),
            "Riepilogo interno del servizio."),
    };

    /// <summary>Documenti d'identità richiesti per legge in ogni pratica funeraria: mancano e la pratica lo dice.
    /// L'agenzia può escluderli dal proprio elenco.</summary>
    public static readonly Dictionary<string, string> DocumentiRichiesti = new()
    {
        ["ci_defunto"] = "Documento d'identità del defunto",
        ["ci_dichiarante"] = "Documento d'identità del dichiarante",
    };

    /// <summary>
    /// One bundled template. Obbligatorio is 1 or 0 and becomes the checklist flag on import.
    /// Ordine sorts the checklist. A Condizione of "cremazione" limits the form to cremation cases
    /// in Fascicolo. Allegati lists attachment types that make the form count as done without a
    /// filled copy. File names the PDF that is served and copied from the bundled folder.
    /// </summary>
    public sealed record Predefinito(string Codice, string Nome, string File, int Obbligatorio,
        int Ordine, string? Condizione, string[] Allegati, string Descrizione);

    // ============================ firma al tablet ============================
    /// <summary>Richieste di firma in attesa su un tablet, per schermo (in memoria del processo: scadono dopo 30 minuti).</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, RichiestaTablet> RichiesteTablet = new();
    /// <summary>Esito dell'ultima richiesta per modulo compilato: il computer lo interroga.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, EsitoTablet> EsitiTablet = new();

    /// <summary>
    /// Pending requests are looked up by screen id, so each tablet holds at most one, and a request
    /// only counts for 30 minutes after Creata. An expired entry is not removed here; it is simply
    /// treated as absent, so the tablet sees nothing to sign and the signing POST answers 410.
    /// </summary>
    private static RichiestaTablet? RichiestaValida(string schermo) =>
        RichiesteTablet.TryGetValue(schermo, out var r) && DateTime.UtcNow - r.Creata < TimeSpan.FromMinutes(30) ? r : null;
    /// <summary>
    /// Pratica and Compilato are the case id and the filled-form id the tablet will sign. Creata is
    /// taken in UTC, like the 30-minute comparison in RichiestaValida.
    /// </summary>
    private sealed record RichiestaTablet(string Pratica, string Compilato, DateTime Creata);
    /// <summary>
    /// The lower-case member names become the JSON keys the PC page reads while polling, because Js
    /// applies no naming policy.
    /// </summary>
    private sealed record EsitoTablet(string stato, string? pdf, string? errore);  // "attesa" | "fatto" | "errore" | "annullato" | "nessuna"

    /// <summary>Righe dei moduli predefiniti collegate ai dati del personale dopo la prima versione (vedi AggiornaMappePersonale).</summary>
    private static readonly Dictionary<string, string[]> RigheNuovePersonale = new()
    {
        ["verbale"] = new[] { "R9", "R10", "R11", "R12", "R33", "R34", "R35", "R36" },
        ["istanza"] = new[] { "R25", "R29" },
    };

    /// <summary>
    /// Extensions accepted for template uploads. They are compared after the dot is removed and the
    /// text is lower-cased, so "Modulo.PDF" passes as "pdf".
    /// </summary>
    private static readonly string[] Estensioni = { "pdf", "png", "jpg", "jpeg", "doc", "docx", "odt" };

    /// <summary>
    /// Local time in a fixed, sortable layout, used for every created_at, updated_at and firmato_at
    /// written here. The ORDER BY created_at queries in Fascicolo depend on this text sorting in
    /// time order.
    /// </summary>
    private static string Adesso() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the folder of one template and creates it when missing, so callers can write into it
    /// at once. Guid ids (36 characters) and "predef-" ids both fit the pattern.
    /// </summary>
    private static string CartellaModello(Database db, string id)
    {
        // Only letters, digits and hyphens, 1 to 40 characters, reach Path.Combine. A value
        // containing a slash or a dot, such as "../x", throws ArgumentException before any folder
        // is built.
        if (!Regex.IsMatch(id, "^[A-Za-z0-9-]{1,40}$")) throw new ArgumentException("id non valido");
        var cartella = Path.Combine(db.DataDir, "documenti", "modelli", id);
        Directory.CreateDirectory(cartella);
        return cartella;
    }

    private static string CartellaPratica(Database db, string pratica)
    {
        // Same rule and behaviour as CartellaModello, for case ids. Attachments are stored in this
        // folder as {guid}.enc files.
        if (!Regex.IsMatch(pratica, "^[A-Za-z0-9-]{1,40}$")) throw new ArgumentException("pratica non valida");
        var cartella = Path.Combine(db.DataDir, "documenti", "pratiche", pratica);
        Directory.CreateDirectory(cartella);
        return cartella;
    }

    /// <summary>
    /// Bundled templates sit beside the executable in modelli-predefiniti. Each code has
    /// .struttura.json, .pagina.png and .mappa.json, optionally .analisi.jpg, plus the PDF named in
    /// Predefiniti.
    /// </summary>
    private static string CartellaPredefiniti(WebApplication app) =>
        Path.Combine(AppContext.BaseDirectory, "modelli-predefiniti");

    public static void Registra(WebApplication app, Database db)
    {
        // Both startup steps are guarded by flags in segreti and do nothing on later starts. On a
        // fresh install the seeded maps are already the new ones, so the upgrade that follows
        // finds none equal to the older form and only writes its flag.
        InstallaPredefiniti(app, db);
        AggiornaMappePersonale(app, db);
        // The encryption key is fetched in the background, so startup does not wait for it. Any
        // exception is discarded here, so a failure at this point never stops the routes from
        // being mapped.
        _ = Task.Run(async () =>
        {
            try { await Cifratura.Chiave(db); }
            catch { }
        });

        // Admin HTML pages: the template list, the template editor, filling a form for a case, and
        // signing on the PC. Each is built from an HTML template in wwwroot/documenti with its
        // data injected as JSON.
        app.MapGet("/admin/modelli-documenti", (string? ok, string? errore) => PaginaElenco(app, db, ok, errore));
        app.MapGet("/admin/modelli-documenti/{id}", (string id, string? ok, string? errore) => PaginaEditor(app, db, id, ok, errore));
        app.MapGet("/admin/pratiche/{id}/moduli/{mid}", (string id, string mid, string? c) => PaginaCompila(app, db, id, mid, c));
        app.MapGet("/admin/pratiche/{id}/moduli-compilati/{cid}/firma", (string id, string cid) => PaginaFirma(app, db, id, cid, false));

        app.MapPost("/admin/modelli-documenti", (HttpRequest req) => CaricaModello(db, req));
        // Serves the page image produced by the analysis or copied from a bundled template. It
        // answers 404 until pagina.png exists.
        app.MapGet("/admin/modelli-documenti/{id}/immagine", (string id) =>
        {
            var file = Path.Combine(CartellaModello(db, id), "pagina.png");
            if (!File.Exists(file)) return Results.NotFound();
            return Results.File(file, "image/png");
        });
        app.MapPost("/admin/modelli-documenti/{id}/mappa", (string id, JsonElement d) => SalvaMappa(db, id, d));
        app.MapPost("/admin/modelli-documenti/{id}/chat", (string id, JsonElement d) => Chat(db, id, d));
        app.MapGet("/admin/modelli-documenti/{id}/anteprima", (string id) => PdfModello(db, id, "/documenti/anteprima-modello"));
        app.MapGet("/admin/modelli-documenti/{id}/stampa", (string id) => PdfModello(db, id, "/documenti/stampa-modello"));
        // Toggles between 'attivo' and 'bozza'; any other stored value also becomes 'attivo'.
        // Because the update goes through Esegui, it also triggers the template sync.
        app.MapPost("/admin/modelli-documenti/{id}/stato", (string id) =>
        {
            using var c = db.Apri();
            Esegui(c, "UPDATE modelli_moduli SET stato = CASE stato WHEN 'attivo' THEN 'bozza' ELSE 'attivo' END, updated_at = $t WHERE id = $id",
                ("$id", id), ("$t", Adesso()));
            return Results.Redirect("/admin/modelli-documenti/" + id);
        });
        // Soft delete: the row stays with deleted = 1. Queries here filter on deleted = 0, except
        // Compilazione, which still finds the template of an older filled form. The name is read
        // only for the confirmation message; an unknown id gives an empty name and still
        // redirects.
        app.MapPost("/admin/modelli-documenti/{id}/elimina", (string id) =>
        {
            using var c = db.Apri();
            var nome = Riga(c, "SELECT nome FROM modelli_moduli WHERE id = $id", ("$id", id))?["nome"] as string ?? "";
            Esegui(c, "UPDATE modelli_moduli SET deleted = 1, updated_at = $t WHERE id = $id", ("$id", id), ("$t", Adesso()));
            return Results.Redirect("/admin/modelli-documenti?ok=" + Uri.EscapeDataString("Modello «" + nome + "» eliminato."));
        });
        app.MapPost("/admin/modelli-documenti/{id}/sostituisci", (string id, HttpRequest req) => Sostituisci(db, id, req));
        app.MapPost("/admin/modelli-documenti/checklist", (HttpRequest req) => SalvaChecklist(db, req));
        // Only codes listed in Predefiniti are served, and the file name comes from that list,
        // never from the URL.
        app.MapGet("/admin/modelli-documenti/predefiniti/{codice}/pdf", (string codice) =>
        {
            var p = Predefiniti.FirstOrDefault(x => x.Codice == codice);
            var file = p == null ? null : Path.Combine(CartellaPredefiniti(app), p.File);
            if (file == null || !File.Exists(file)) return Results.NotFound();
            return Results.File(file, "application/pdf");
        });
        // With ?modello={id}, the bundled version replaces that existing template. Without it, a
        // new template is imported under the id predef-{code}.
        app.MapPost("/admin/modelli-documenti/predefiniti/{codice}", (string codice, string? modello) => ImportaPredefinito(app, db, codice, modello));

        app.MapPost("/admin/pratiche/{id}/moduli/{mid}/anteprima", (string id, string mid, JsonElement d) => AnteprimaPratica(db, id, mid, d));
        app.MapPost("/admin/pratiche/{id}/moduli/{mid}/leggi", (string id, string mid, JsonElement d) => LeggiSoggetto(db, id, d));
        app.MapPost("/admin/pratiche/{id}/moduli/{mid}/salva", (string id, string mid, JsonElement d) => SalvaCompilazione(db, id, mid, d));
        app.MapPost("/admin/pratiche/{id}/moduli-compilati/{cid}/firma", (string id, string cid, JsonElement d) => Firma(db, id, cid, d, null));

        // Lists paired 'libro' screens that are not revoked, and marks one attivo when its last
        // contact is within 60 seconds. The check is an ordinal text comparison with limite, so it
        // follows time order only when ultimo_contatto uses the same ISO layout. A null contact
        // compares as empty text and counts as inactive.
        app.MapGet("/admin/pratiche/{id}/moduli-compilati/{cid}/tablet", (string id, string cid) =>
        {
            using var c = db.Apri();
            var limite = DateTime.UtcNow.AddSeconds(-60).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            return Results.Json(new
            {
                tablet = Righe(c, "SELECT id, nome, ultimo_contatto FROM schermi WHERE tipo = 'libro' AND revocato = 0 ORDER BY nome")
                    .Select(x => new { id = x["id"], nome = x["nome"], attivo = string.CompareOrdinal(x["ultimo_contatto"] as string ?? "", limite) > 0 })
            }, Js);
        });
        app.MapPost("/admin/pratiche/{id}/moduli-compilati/{cid}/tablet", (string id, string cid, JsonElement d) =>
        {
            var schermo = Str(d, "schermo") ?? "";
            using var c = db.Apri();
            // Sending to a tablet needs a paired, non-revoked 'libro' screen (else 422). The
            // filled form must also belong to this case and still be 'compilato' (else 409).
            if (Riga(c, "SELECT 1 AS x FROM schermi WHERE id = $s AND tipo = 'libro' AND revocato = 0", ("$s", schermo)) == null)
                return Results.Json(new { errore = "Scegli un tablet abbinato" }, statusCode: 422);
            if (Riga(c, "SELECT 1 AS x FROM pratica_moduli_compilati WHERE id = $c AND pratica_id = $p AND stato = 'compilato'", ("$c", cid), ("$p", id)) == null)
                return Results.Json(new { errore = "Questo modulo è già firmato o sostituito" }, statusCode: 409);
            // Keyed by screen, so a second send to the same tablet replaces the first. The outcome
            // of this form is reset to 'attesa' for the PC to poll.
            RichiesteTablet[schermo] = new RichiestaTablet(id, cid, DateTime.UtcNow);
            EsitiTablet[cid] = new EsitoTablet("attesa", null, null);
            return Results.Json(new { ok = true }, Js);
        });
        // Polled by the PC page. A form that was never sent reports 'nessuna', and so does any
        // form after a restart, because both dictionaries live only in memory.
        app.MapGet("/admin/pratiche/{id}/moduli-compilati/{cid}/tablet/esito", (string id, string cid) =>
            Results.Json(EsitiTablet.TryGetValue(cid, out var e) ? e : new EsitoTablet("nessuna", null, null), Js));

        // Polled by the tablet. Schermi.SchermoDaRichiesta identifies the screen from the request,
        // and the answer is true only while a request that has not expired exists for it.
        app.MapGet("/api/tablet-firma/attesa", (HttpContext ctx) =>
        {
            var s = Schermi.SchermoDaRichiesta(db, ctx);
            return Results.Json(new { attesa = s != null && RichiestaValida(s.id) != null }, Js);
        });
        // Without a live request the tablet goes back to its book page. Otherwise it gets the same
        // signing page as the PC, rendered with tablet = true.
        app.MapGet("/schermi/firma-modulo", async (HttpContext ctx) =>
        {
            var s = Schermi.SchermoDaRichiesta(db, ctx);
            var rq = s == null ? null : RichiestaValida(s.id);
            if (rq == null) return Results.Redirect("/schermi/libro.html");
            return await PaginaFirma(app, db, rq.Pratica, rq.Compilato, true);
        });
        app.MapPost("/schermi/firma-modulo", async (HttpContext ctx, JsonElement d) =>
        {
            var s = Schermi.SchermoDaRichiesta(db, ctx);
            var rq = s == null ? null : RichiestaValida(s.id);
            if (s == null || rq == null)
                return Results.Json(new { errore = "Richiesta di firma scaduta: chiedi all'operatore di rimandarla." }, statusCode: 410);
            // The device text names the tablet and this machine and is sent to the service with
            // the signatures. The request is then removed whatever the result, so a failed signing
            // has to be sent again from the PC.
            var esito = await Firma(db, rq.Pratica, rq.Compilato, d, "tablet \"" + s.nome + "\" abbinato a VelleLor su " + Environment.MachineName);
            RichiesteTablet.TryRemove(s.id, out _);
            // Firma itself writes 'fatto' on success. Any other outcome (404, 409 or a service
            // error) becomes 'errore' here so the PC stops waiting, unless the entry already reads
            // 'fatto' from an earlier signing.
            if (!EsitiTablet.TryGetValue(rq.Compilato, out var e) || e.stato != "fatto")
                EsitiTablet[rq.Compilato] = new EsitoTablet("errore", null, "Firma non riuscita sul tablet");
            return esito;
        });
        // Cancelling on the tablet drops its request and reports 'annullato' to the PC. If the
        // tablet had no request, nothing is recorded.
        app.MapGet("/schermi/firma-modulo/annulla", (HttpContext ctx) =>
        {
            var s = Schermi.SchermoDaRichiesta(db, ctx);
            if (s != null && RichiesteTablet.TryRemove(s.id, out var rq))
                EsitiTablet[rq.Compilato] = new EsitoTablet("annullato", null, null);
            return Results.Redirect("/schermi/libro.html");
        });

        // With scarica=true the file is sent with a cleaned download name; otherwise no file name
        // is given and the browser can show it inline.
        app.MapGet("/admin/pratiche/{id}/allegati/{aid}", (string id, string aid, bool? scarica) => ApriAllegato(db, id, aid, scarica ?? false));
        app.MapGet("/api/pratiche/{id}/documenti", (string id) => Fascicolo(db, id));
        // Extra per-case values entered in the forms, returned as a flat key/value object.
        app.MapGet("/api/pratiche/{id}/dati-moduli", (string id) =>
        {
            using var c = db.Apri();
            return Results.Json(Righe(c, "SELECT chiave, valore FROM pratica_dati_moduli WHERE pratica_id = $p", ("$p", id))
                .ToDictionary(r => (string)r["chiave"]!, r => r["valore"]), Js);
        });
        app.MapPut("/api/pratiche/{id}/dati-moduli", (string id, Dictionary<string, string> d) =>
        {
            using var c = db.Apri();
            if (Pratiche.Leggi(c, id) == null) return Results.NotFound(Pratiche.Errore("Pratica non trovata", null));
            foreach (var (chiave, valore) in d)
            {
                // Only keys shaped like "moduli." followed by 1 to 40 lower-case letters or
                // underscores are stored; any other key is skipped without an error.
                if (!Regex.IsMatch(chiave, "^moduli\\.[a-z_]{1,40}$")) continue;
                // A blank value deletes the key. Any other value is trimmed and cut to 200
                // characters, so a 250-character note keeps its first 200.
                if (string.IsNullOrWhiteSpace(valore))
                    Esegui(c, "DELETE FROM pratica_dati_moduli WHERE pratica_id = $p AND chiave = $k", ("$p", id), ("$k", chiave));
                else
                    Esegui(c, "INSERT INTO pratica_dati_moduli(pratica_id, chiave, valore) VALUES ($p, $k, $v) ON CONFLICT(pratica_id, chiave) DO UPDATE SET valore = $v",
                        ("$p", id), ("$k", chiave), ("$v", valore.Trim().Substring(0, Math.Min(valore.Trim().Length, 200))));
            }
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/api/pratiche/{id}/allegati", (string id, HttpRequest req) => CaricaAllegato(db, id, req));
        app.MapDelete("/api/pratiche/{id}/allegati/{aid}", (string id, string aid) =>
        {
            using var c = db.Apri();
            Esegui(c, "UPDATE pratica_allegati SET deleted = 1 WHERE id = $a AND pratica_id = $p", ("$a", aid), ("$p", id));
            return Results.Ok(new { ok = true });
        });
        // OCR of an identity document: front and back are passed on as the client sent them. A
        // failure becomes 502, with the service's own message when it sent one.
        app.MapPost("/api/pratiche/{id}/leggi-documento", async (string id, JsonElement d) =>
        {
            var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/ocr/documento",
                new { fronte = Str(d, "fronte"), retro = Str(d, "retro"), pratica_id = id });
            if (stato != 200 || risposta == null)
                return Results.Json(new { error = risposta?["errore"]?.GetValue<string>() ?? "Lettura non riuscita: controlla la connessione e riprova." }, statusCode: 502);
            return Results.Json(new { campi = risposta["campi"] }, Js);
        });
        app.MapPost("/api/pratiche/{id}/leggi-delega", async (string id, JsonElement d) =>
        {
            // pagine must be a JSON array. A missing or non-array value sends an empty array, and
            // non-string items become null.
            var pagine = d.TryGetProperty("pagine", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(x => x.GetString()).ToArray()
                : Array.Empty<string>();
            var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/ocr/delega", new { pagine, pratica_id = id });
            if (stato != 200 || risposta == null)
                return Results.Json(new { error = risposta?["errore"]?.GetValue<string>() ?? "Lettura non riuscita: controlla la connessione e riprova." }, statusCode: 502);
            return Results.Json(new { campi = risposta["campi"] }, Js);
        });
    }

    // ====================== librerie di moduli predefiniti ======================

    /// <summary>Alla prima esecuzione importa i documenti standard EvviRia non ancora presenti (una volta sola).</summary>
    private static void InstallaPredefiniti(WebApplication app, Database db)
    {
        using var c = db.Apri();
        // Once this flag exists, seeding never runs again, even if the seeded templates are later
        // deleted.
        if (Riga(c, "SELECT valore FROM segreti WHERE nome = 'predefiniti_installati'") != null) return;
        foreach (var p in Predefiniti)
        {
            // A code already used by a non-deleted template is left as the agency has it.
            if (Riga(c, "SELECT 1 AS x FROM modelli_moduli WHERE codice = $c AND deleted = 0", ("$c", p.Codice)) != null) continue;
            var id = "predef-" + p.Codice;
            // When a bundled file is missing the code is skipped. The flag below is still written,
            // so that code is not retried on later starts.
            if (!CopiaPredefinito(app, db, id, p.Codice, out var struttura, out var mappa)) continue;
            // Seeded templates start active at version 1 with the id predef-{code}. Their
            // checklist flag, condition and order come from the Predefiniti entry.
            Esegui(c, "INSERT INTO modelli_moduli (id, nome, descrizione, codice, file_nome, stato, versione, obbligatorio, condizione, ordine, struttura, mappa, chat, created_at, updated_at)\nVALUES ($id, $n, $d, $c, $f, 'attivo', 1, $o, $cond, $ord, $s, $m, $chat, $t, $t)",
                ("$id", id), ("$n", p.Nome), ("$d", p.Descrizione), ("$c", p.Codice), ("$f", p.Codice + "-evviria.pdf"),
                ("$o", p.Obbligatorio), ("$cond", p.Condizione), ("$ord", p.Ordine), ("$s", struttura), ("$m", mappa),
                ("$chat", ChatPredefinito(struttura)), ("$t", Adesso()));
        }
        // INSERT OR IGNORE keeps any choice the agency already saved for the required identity
        // documents; only missing settings start as '1'.
        Esegui(c, "INSERT OR REPLACE INTO segreti(nome, valore) VALUES ('predefiniti_installati', '1')");
        foreach (var k in DocumentiRichiesti.Keys)
            Esegui(c, "INSERT OR IGNORE INTO impostazioni(chiave, valore) VALUES ($k, '1')", ("$k", "moduli.richiesto_" + k));
    }

    /// <summary>Le mappe installate da una versione precedente non vedono i campi del personale aggiunti dopo:
    /// se la mappa di un modello è ancora quella di allora (non toccata a mano), si mette quella nuova.
    /// Quelle modificate restano com'è. Eseguito una volta sola.</summary>
    private static void AggiornaMappePersonale(WebApplication app, Database db)
    {
        using var c = db.Apri();
        if (Riga(c, "SELECT valore FROM segreti WHERE nome = 'predefiniti_personale_1'") != null) return;
        foreach (var (codice, righe) in RigheNuovePersonale)
        {
            // Each code listed in RigheNuovePersonale is upgraded from its bundled .mappa.json.
            // Codes whose file is missing, or whose file has no mappa, are skipped.
            var file = Path.Combine(CartellaPredefiniti(app), codice + ".mappa.json");
            if (!File.Exists(file)) continue;
            var nuova = JsonNode.Parse(File.ReadAllText(file))?["mappa"];
            if (nuova == null) continue;
            // vecchia is the new bundled map with campo set to JSON null on the listed rows. The
            // property is set to null, not removed, so a stored map matches only if it carries
            // "campo": null on those rows too.
            var vecchia = nuova.DeepClone();
            foreach (var el in vecchia["elementi"]!.AsArray())
                if (righe.Contains(el!["id"]!.GetValue<string>())) el["campo"] = null;
            // Each non-deleted template with that code gets the new map only when its stored map
            // is deep-equal to vecchia. For example, an untouched verbale whose R9 still has a
            // null campo is replaced, while any hand edit makes the maps differ and keeps the
            // agency's map. Maps that fail to parse are skipped.
            foreach (var r in Righe(c, "SELECT id, mappa FROM modelli_moduli WHERE codice = $c AND deleted = 0", ("$c", codice)))
            {
                JsonNode? attuale;
                try { attuale = JsonNode.Parse((string?)r["mappa"] ?? ""); }
                catch (JsonException) { continue; }
                if (JsonNode.DeepEquals(attuale, vecchia))
                    Esegui(c, "UPDATE modelli_moduli SET mappa = $m, updated_at = $t WHERE id = $id",
                        ("$m", nuova.ToJsonString()), ("$t", Adesso()), ("$id", r["id"]));
            }
        }
        Esegui(c, "INSERT OR REPLACE INTO segreti(nome, valore) VALUES ('predefiniti_personale_1', '1')");
    }

    /// <summary>
    /// Builds the opening chat message for a bundled template, counting the rows and boxes in its
    /// structure (for example 12 righe and 3 caselle). A missing array counts as 0.
    /// </summary>
    private static string ChatPredefinito(string struttura)
    {
        var s = JsonNode.Parse(struttura);
        int righe = s?["righe"]?.AsArray().Count ?? 0;
        int caselle = s?["caselle"]?.AsArray().Count ?? 0;
        return JsonSerializer.Serialize(new[]
        {
            new { ruolo = "agente", testo = $"Modello predefinito EvviRia: {righe} righe e {caselle} caselle, già collegate ai dati della pratica. Controlla l'anteprima." }
        }, Js);
    }

    private static bool CopiaPredefinito(WebApplication app, Database db, string id, string codice, out string struttura, out string mappa)
    {
        // Both outputs are set first because out parameters must be assigned even on the false
        // path, where callers ignore them.
        struttura = mappa = "";
        var radice = Path.Combine(CartellaPredefiniti(app), codice);
        // Throws if codice is not in Predefiniti; both callers pass a code that already came from
        // that list.
        var p = Predefiniti.First(x => x.Codice == codice);
        // The three required files are checked before the template folder is even created, so a
        // false return writes nothing.
        if (!File.Exists(radice + ".struttura.json") || !File.Exists(radice + ".pagina.png") || !File.Exists(radice + ".mappa.json"))
            return false;
        var cartella = CartellaModello(db, id);
        // Copies overwrite existing files, which is what lets ImportaPredefinito restore over a
        // template that already has pagina.png and analisi.jpg.
        File.Copy(radice + ".pagina.png", Path.Combine(cartella, "pagina.png"), true);
        if (File.Exists(radice + ".analisi.jpg"))
            File.Copy(radice + ".analisi.jpg", Path.Combine(cartella, "analisi.jpg"), true);
        // The bundled PDF becomes originale.pdf, the name ArchiviaOriginale moves aside when the
        // template is later replaced.
        var pdf = Path.Combine(CartellaPredefiniti(app), p.File);
        if (File.Exists(pdf))
            File.Copy(pdf, Path.Combine(cartella, "originale.pdf"), true);
        struttura = File.ReadAllText(radice + ".struttura.json");
        // Only the mappa property of the .mappa.json wrapper is kept; a file without it yields
        // "{}".
        mappa = JsonNode.Parse(File.ReadAllText(radice + ".mappa.json"))?["mappa"]?.ToJsonString() ?? "{}";
        return true;
    }

    private static IResult ImportaPredefinito(WebApplication app, Database db, string codice, string? modello)
    {
        var p = Predefiniti.FirstOrDefault(x => x.Codice == codice);
        if (p == null) return Results.NotFound();
        using var c = db.Apri();
        if (!string.IsNullOrEmpty(modello))
        {
            // Restore mode: the target must be a non-deleted template.
            var m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", modello));
            if (m == null) return Results.NotFound();
            // The current original is archived under the current version before the bundled files
            // are copied in. The row's version then rises by one; for example version 2 leaves
            // v2-originale.pdf behind and becomes 3.
            ArchiviaOriginale(db, modello, Convert.ToInt32(m["versione"]));
            if (!CopiaPredefinito(app, db, modello, codice, out var struttura, out var mappa))
                return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("Modello predefinito non disponibile"));
            // Restoring also sets the bundled code and makes the template active, so a template
            // the agency uploaded itself takes over the bundled code from here on.
            Esegui(c, "UPDATE modelli_moduli SET struttura = $s, mappa = $m, chat = $chat, codice = $c, stato = 'attivo', versione = versione + 1, file_nome = $f, updated_at = $t WHERE id = $id",
                ("$s", struttura), ("$m", mappa), ("$chat", ChatPredefinito(struttura)), ("$c", codice),
                ("$f", codice + "-evviria.pdf"), ("$t", Adesso()), ("$id", modello));
            return Results.Redirect("/admin/modelli-documenti/" + modello + "?ok=" + Uri.EscapeDataString("Ripristinato il modello predefinito EvviRia."));
        }
        // Import mode refuses a code that a non-deleted template already uses.
        if (Riga(c, "SELECT 1 AS x FROM modelli_moduli WHERE codice = $c AND deleted = 0", ("$c", codice)) != null)
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("«" + p.Nome + "» è già tra i tuoi modelli."));
        var id = "predef-" + codice;
        // A leftover row with the id predef-{code}, for example a soft-deleted one, is deleted
        // before the INSERT reuses that id.
        if (Riga(c, "SELECT 1 AS x FROM modelli_moduli WHERE id = $id", ("$id", id)) != null)
            Esegui(c, "DELETE FROM modelli_moduli WHERE id = $id", ("$id", id));
        if (!CopiaPredefinito(app, db, id, codice, out var strutturaPredef, out var mappaPredef))
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("Modello predefinito non disponibile"));
        Esegui(c, "INSERT INTO modelli_moduli (id, nome, descrizione, codice, file_nome, stato, versione, obbligatorio, condizione, ordine, struttura, mappa, chat, created_at, updated_at)\nVALUES ($id, $n, $d, $c, $f, 'attivo', 1, $o, $cond, $ord, $s, $m, $chat, $t, $t)",
            ("$id", id), ("$n", p.Nome), ("$d", p.Descrizione), ("$c", codice), ("$f", codice + "-evviria.pdf"),
            ("$o", p.Obbligatorio), ("$cond", p.Condizione), ("$ord", p.Ordine), ("$s", strutturaPredef), ("$m", mappaPredef),
            ("$chat", ChatPredefinito(strutturaPredef)), ("$t", Adesso()));
        // The message says whether the form joined the mandatory list, and the #checklist fragment
        // brings the page to that section.
        return Results.Redirect("/admin/modelli-documenti?ok=" + Uri.EscapeDataString("«" + p.Nome + "» importato" +
            (p.Obbligatorio == 1 ? " e messo tra i moduli da compilare." : ".")) + "#checklist");
    }

    // ========================= gestione nell'editor ================================

    private static void ArchiviaOriginale(Database db, string id, int versione)
    {
        // Renames every originale.* in the template folder to v{versione}-originale.*, so version
        // 2 with originale.pdf becomes v2-originale.pdf. An existing file with the target name is
        // overwritten.
        var cartella = CartellaModello(db, id);
        foreach (var f in Directory.GetFiles(cartella, "originale.*"))
            File.Move(f, Path.Combine(cartella, $"v{versione}-{Path.GetFileName(f)}"), true);
    }

    /// <summary>Manda il modulo al servizio per l'analisi; restituisce null se è andata bene, altrimenti l'errore.</summary>
    private static async Task<string?> Analizza(Database db, string id, string nome, string descrizione, byte[] file, string est)
    {
        // The file goes as multipart content with the name, description and template id, and the
        // call is allowed up to 5 minutes.
        using var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(file), "file", "modulo." + est);
        form.Add(new StringContent(nome), "nome");
        form.Add(new StringContent(descrizione), "descrizione");
        form.Add(new StringContent(id), "modello");
        var (stato, corpo, _, errore) = await AiEvviria.Chiama(db, HttpMethod.Post, "/documenti/analizza", form, TimeSpan.FromMinutes(5));
        // On failure it returns the service's error text, or a generic one, without touching the
        // files or the row.
        if (stato != 200) return errore ?? "Analisi non riuscita";
        // On success the response must carry base64 pagina_png and analisi_jpg plus struttura,
        // mappa and chat. pagina.png is the page shown and sent for filling; in this file,
        // analisi.jpg is used only by Chat.
        var r = JsonNode.Parse(corpo)!;
        var cartella = CartellaModello(db, id);
        File.WriteAllBytes(Path.Combine(cartella, "pagina.png"), Convert.FromBase64String(r["pagina_png"]!.GetValue<string>()));
        File.WriteAllBytes(Path.Combine(cartella, "analisi.jpg"), Convert.FromBase64String(r["analisi_jpg"]!.GetValue<string>()));
        // Opens its own connection; Sostituisci still holds one open while it awaits this method.
        using var c = db.Apri();
        Esegui(c, "UPDATE modelli_moduli SET struttura = $s, mappa = $m, chat = $chat, updated_at = $t WHERE id = $id",
            ("$s", r["struttura"]!.ToJsonString()), ("$m", r["mappa"]!.ToJsonString()), ("$chat", r["chat"]!.ToJsonString()),
            ("$t", Adesso()), ("$id", id));
        return null;
    }

    private static async Task<IResult> CaricaModello(Database db, HttpRequest req)
    {
        if (!req.HasFormContentType) return Results.BadRequest();
        var form = await req.ReadFormAsync();
        var file = form.Files.GetFile("file");
        var nome = form["nome"].ToString().Trim();
        var descr = form["descrizione"].ToString().Trim();
        if (file == null || nome.Length == 0)
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("Servono il file e il nome del modulo."));
        var est = Path.GetExtension(file.FileName).TrimStart('.').ToLowerInvariant();
        if (!Estensioni.Contains(est))
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("Formato non gestito: usa PDF, foto (JPG/PNG) o Word."));
        // The 30 MB limit is checked against the declared length before the file is read into
        // memory.
        if (file.Length > 30 * 1024 * 1024)
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("File troppo grande (massimo 30 MB)."));
        // A new Guid becomes both the template id and its folder name.
        var id = Guid.NewGuid().ToString();
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var contenuto = ms.ToArray();
        // The original is saved and the row inserted as 'bozza' before the analysis. A failed
        // analysis therefore still leaves a template that the editor can open, with the error in
        // its chat.
        File.WriteAllBytes(Path.Combine(CartellaModello(db, id), "originale." + est), contenuto);
        using (var c = db.Apri())
        {
            // The name is cut to 190 characters and the description to 2000; the checkbox value
            // "1" sets the mandatory flag.
            Esegui(c, "INSERT INTO modelli_moduli (id, nome, descrizione, file_nome, stato, versione, obbligatorio, created_at, updated_at) VALUES ($id, $n, $d, $f, 'bozza', 1, $o, $t, $t)",
                ("$id", id), ("$n", nome.Substring(0, Math.Min(nome.Length, 190))), ("$d", descr.Substring(0, Math.Min(descr.Length, 2000))),
                ("$f", file.FileName), ("$o", form["obbligatorio"] == "1" ? 1 : 0), ("$t", Adesso()));
        }
        var errore = await Analizza(db, id, nome, descr, contenuto, est);
        if (errore != null)
        {
            using var o = db.Apri();
            // On failure the chat is replaced by a single agent message carrying the error, and
            // the redirect shows the same error in the editor.
            Esegui(o, "UPDATE modelli_moduli SET chat = $chat WHERE id = $id",
                ("$chat", JsonSerializer.Serialize(new[] { new { ruolo = "agente", testo = "Analisi non riuscita: " + errore } }, Js)), ("$id", id));
            return Results.Redirect("/admin/modelli-documenti/" + id + "?errore=" + Uri.EscapeDataString("Analisi non riuscita: " + errore));
        }
        return Results.Redirect("/admin/modelli-documenti/" + id);
    }

    private static async Task<IResult> Sostituisci(Database db, string id, HttpRequest req)
    {
        if (!req.HasFormContentType) return Results.BadRequest();
        var form = await req.ReadFormAsync();
        var file = form.Files.GetFile("file");
        using var c = db.Apri();
        // Only a non-deleted template can be replaced; its current version and name are read from
        // this row.
        var m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", id));
        if (m == null) return Results.NotFound();
        if (file == null)
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("Scegli il file del tuo modulo."));
        var est = Path.GetExtension(file.FileName).TrimStart('.').ToLowerInvariant();
        if (!Estensioni.Contains(est))
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("Formato non gestito: usa PDF, foto (JPG/PNG) o Word."));
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        // The old original is archived under the current version number before the new one is
        // written, and the UPDATE then raises the version. For example, version 1 is archived as
        // v1-originale.pdf and the row moves to 2.
        ArchiviaOriginale(db, id, Convert.ToInt32(m["versione"]));
        File.WriteAllBytes(Path.Combine(CartellaModello(db, id), "originale." + est), ms.ToArray());
        // The template goes back to 'bozza' with no map, so it has to be checked and activated
        // again. If the analysis then fails, the old structure stays while the map remains empty.
        Esegui(c, "UPDATE modelli_moduli SET file_nome = $f, versione = versione + 1, stato = 'bozza', mappa = NULL, updated_at = $t WHERE id = $id",
            ("$f", file.FileName), ("$t", Adesso()), ("$id", id));
        var errore = await Analizza(db, id, (string)m["nome"]!, m["descrizione"] as string ?? "", ms.ToArray(), est);
        return Results.Redirect("/admin/modelli-documenti/" + id + "?" + (errore == null
            ? "ok=" + Uri.EscapeDataString("Modulo sostituito: controlla i campi e l'anteprima, poi rendilo attivo.")
            : "errore=" + Uri.EscapeDataString("Analisi non riuscita: " + errore)));
    }

    /// <summary>
    /// Reads a numeric property as an int, truncating any fraction (12.9 becomes 12). A missing or
    /// non-numeric property gives 0.
    /// </summary>
    private static int Intero(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.TryGetDouble(out var n) ? (int)n : 0;

    private static async Task<IResult> SalvaMappa(Database db, string id, JsonElement d)
    {
        using var c = db.Apri();
        // The editor sends ids to remove, elements drawn by hand, and the subjects, free fields
        // and element links. The structure is rebuilt here, the map is normalised by the service,
        // and both are stored together.
        var m = Riga(c, "SELECT struttura FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", id));
        if (m == null) return Results.Json(new { errore = "Modello non trovato" }, statusCode: 404);
        var struttura = JsonNode.Parse(m["struttura"] as string ?? "{}")!.AsObject();
        var righe = struttura["righe"]?.AsArray() ?? new JsonArray();
        var caselle = struttura["caselle"]?.AsArray() ?? new JsonArray();
        var rimossi = d.TryGetProperty("rimossi", out var rim) && rim.ValueKind == JsonValueKind.Array
            ? rim.EnumerateArray().Select(x => x.GetString()).ToHashSet()
            : new HashSet<string?>();
        // Rows and boxes whose id is listed in rimossi are left out; the survivors are cloned
        // because a JsonNode can belong to only one parent array.
        var nuoveRighe = new JsonArray(righe.Where(r => !rimossi.Contains(r?["id"]?.GetValue<string>())).Select(r => r!.DeepClone()).ToArray());
        var nuoveCaselle = new JsonArray(caselle.Where(r => !rimossi.Contains(r?["id"]?.GetValue<string>())).Select(r => r!.DeepClone()).ToArray());
        // esistenti holds the surviving ids. It rejects additions that repeat an id and later
        // drops links that point to removed elements.
        var esistenti = nuoveRighe.Concat(nuoveCaselle).Select(x => x!["id"]!.GetValue<string>()).ToHashSet();
        // A structure without a size counts as a 1×1 page, which clamps every added coordinate to
        // 0 or 1.
        int larghezza = struttura["larghezza"]?.GetValue<int>() ?? 1;
        int altezza = struttura["altezza"]?.GetValue<int>() ?? 1;

        if (d.TryGetProperty("aggiunti", out var aggiunti) && aggiunti.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in aggiunti.EnumerateArray())
            {
                var eid = Str(e, "id") ?? "";
                // Only ids shaped like R12 or C3 (R or C followed by 1 to 4 digits) that are not
                // already present are added.
                if (!Regex.IsMatch(eid, "^[RC]\\d{1,4}$") || esistenti.Contains(eid)) continue;
                if (eid[0] == 'R')
                {
                    // Row coordinates are clamped to the page. With larghezza 1000, an x1 of -5
                    // becomes 0 and an x2 of 1200 becomes 1000.
                    int x1 = Math.Clamp(Intero(e, "x1"), 0, larghezza);
                    int x2 = Math.Clamp(Intero(e, "x2"), 0, larghezza);
                    int y = Math.Clamp(Intero(e, "y"), 0, altezza);
                    // A row shorter than 10 units after clamping is dropped.
                    if (x2 - x1 < 10) continue;
                    nuoveRighe.Add(new JsonObject { ["id"] = eid, ["x1"] = x1, ["x2"] = x2, ["y"] = y, ["manuale"] = true });
                }
                else
                {
                    // A box position is clamped to the page. Width and height are at least 8 and
                    // at most the space left to the page edge, but never below 8: x 995 on a
                    // 1000-wide page gives Max(8, 5) = 8.
                    int x = Math.Clamp(Intero(e, "x"), 0, larghezza);
                    int y = Math.Clamp(Intero(e, "y"), 0, altezza);
                    nuoveCaselle.Add(new JsonObject
                    {
                        ["id"] = eid, ["x"] = x, ["y"] = y,
                        ["w"] = Math.Clamp(Intero(e, "w"), 8, Math.Max(8, larghezza - x)),
                        ["h"] = Math.Clamp(Intero(e, "h"), 8, Math.Max(8, altezza - y)),
                        ["manuale"] = true
                    });
                }
                // Adding the id to esistenti means that if the same id appears twice in one
                // request, only the first copy is kept.
                esistenti.Add(eid);
            }
        }
        struttura["righe"] = nuoveRighe;
        struttura["caselle"] = nuoveCaselle;

        var corpo = new
        {
            soggetti = d.TryGetProperty("soggetti", out var s) ? s : default,
            liberi = d.TryGetProperty("liberi", out var l) ? l : default,
            elementi = d.TryGetProperty("elementi", out var el) ? el : default
        };
        var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/documenti/mappa", corpo);
        // If the service fails, the request body itself is stored as the map, so the editor's
        // links are still saved offline.
        var mappa = stato == 200 && risposta != null ? risposta : JsonNode.Parse(JsonSerializer.Serialize(corpo, Js))!;
        var elementi = mappa["elementi"]?.AsArray() ?? new JsonArray();
        // Element links whose id no longer exists in the rebuilt structure are dropped, whether
        // they came from the service or from the fallback.
        mappa["elementi"] = new JsonArray(elementi.Where(e => esistenti.Contains(e?["id"]?.GetValue<string>() ?? "")).Select(e => e!.DeepClone()).ToArray());
        Esegui(c, "UPDATE modelli_moduli SET struttura = $s, mappa = $m, updated_at = $t WHERE id = $id",
            ("$s", struttura.ToJsonString()), ("$m", mappa.ToJsonString()), ("$t", Adesso()), ("$id", id));
        return Results.Json(new { salvato = true }, Js);
    }

    private static async Task<IResult> Chat(Database db, string id, JsonElement d)
    {
        using var c = db.Apri();
        var m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", id));
        if (m == null) return Results.Json(new { errore = "Modello non trovato" }, statusCode: 404);
        var analisi = Path.Combine(CartellaModello(db, id), "analisi.jpg");
        // Chat needs analisi.jpg, which comes from an analysis or a bundled copy; without it the
        // handler answers 422.
        if (!File.Exists(analisi)) return Results.Json(new { errore = "Manca l'analisi del modulo: ricaricalo." }, statusCode: 422);
        // Sends the full template state, the chat history and the analysis image, so the service
        // can answer with knowledge of earlier messages.
        var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/documenti/chat", new
        {
            messaggio = Str(d, "messaggio"),
            nome = m["nome"],
            descrizione = m["descrizione"],
            modello = id,
            struttura = JsonNode.Parse(m["struttura"] as string ?? "{}"),
            mappa = JsonNode.Parse(m["mappa"] as string ?? "{}"),
            chat = JsonNode.Parse(m["chat"] as string ?? "[]"),
            immagine = Convert.ToBase64String(File.ReadAllBytes(analisi))
        });
        if (stato != 200 || risposta == null)
            return Results.Json(new { errore = risposta?["errore"]?.GetValue<string>() ?? "Serve internet per parlare con l'agente." }, statusCode: 502);
        // Only on success are the map and chat replaced with what the service returns; chat never
        // changes the structure.
        Esegui(c, "UPDATE modelli_moduli SET mappa = $m, chat = $chat, updated_at = $t WHERE id = $id",
            ("$m", risposta["mappa"]!.ToJsonString()), ("$chat", risposta["chat"]!.ToJsonString()), ("$t", Adesso()), ("$id", id));
        return Results.Json(new
        {
            risposta = risposta["risposta"],
            cambiati = risposta["cambiati"],
            soggetti = risposta["mappa"]!["soggetti"],
            liberi = risposta["mappa"]!["liberi"]
        }, Js);
    }

    /// <summary>
    /// Common body that identifies a template to the service: page image as base64, structure, map,
    /// id and version. It reads pagina.png, so the file must already be in the template folder.
    /// </summary>
    private static object CorpoModello(Database db, Dictionary<string, object?> m) => new
    {
        pagina_png = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(CartellaModello(db, (string)m["id"]!), "pagina.png"))),
        struttura = JsonNode.Parse(m["struttura"] as string ?? "{}"),
        mappa = JsonNode.Parse(m["mappa"] as string ?? "{}"),
        modello = m["id"],
        versione = m["versione"]
    };

    /// <summary>
    /// percorso picks the service endpoint (preview or print) for the same body. Errors come back
    /// as an HTML page, because this route is opened directly in the browser.
    /// </summary>
    private static async Task<IResult> PdfModello(Database db, string id, string percorso)
    {
        Dictionary<string, object?>? m;
        using (var c = db.Apri())
            m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", id));
        if (m == null || !File.Exists(Path.Combine(CartellaModello(db, id), "pagina.png"))) return Results.NotFound();
        var (stato, pdf, _, errore) = await AiEvviria.Chiama(db, HttpMethod.Post, percorso,
            new StringContent(JsonSerializer.Serialize(CorpoModello(db, m), Js), Encoding.UTF8, "application/json"));
        if (stato != 200) return Html(PaginaErrore(errore ?? "PDF non disponibile"));
        return Results.File(pdf, "application/pdf");
    }

    private static async Task<IResult> SalvaChecklist(Database db, HttpRequest req)
    {
        var form = await req.ReadFormAsync();
        using var c = db.Apri();
        // For each required identity document, the checkbox doc[key] is stored as '1' or '0'; an
        // unchecked box is absent from the form and so stores '0'.
        foreach (var k in DocumentiRichiesti.Keys)
            Esegui(c, "INSERT INTO impostazioni(chiave, valore) VALUES ($k, $v) ON CONFLICT(chiave) DO UPDATE SET valore = $v",
                ("$k", "moduli.richiesto_" + k), ("$v", form["doc[" + k + "]"] == "1" ? "1" : "0"));
        foreach (var r in Righe(c, "SELECT id FROM modelli_moduli WHERE deleted = 0"))
        {
            var mid = (string)r["id"]!;
            var obbligatorio = form["modelli[" + mid + "][obbligatorio]"];
            // A template whose modelli[id][obbligatorio] field is absent from the form is left
            // untouched, so the form changes only the templates it lists.
            if (obbligatorio.Count == 0) continue;
            // Any submitted value equal to "1" counts, so a hidden "0" sent together with a ticked
            // "1" reads as mandatory.
            int o = obbligatorio.Contains("1") ? 1 : 0;
            string? condizione = form["modelli[" + mid + "][condizione]"].ToString() == "cremazione" ? "cremazione" : null;
            // An order that is not a number defaults to 100, and parsed values are clamped: 1500
            // becomes 999 and -3 becomes 0.
            int ordine = int.TryParse(form["modelli[" + mid + "][ordine]"].ToString(), out var n) ? Math.Clamp(n, 0, 999) : 100;
            // Making a template mandatory also makes it active; clearing the flag keeps whatever
            // state it had.
            Esegui(c, "UPDATE modelli_moduli SET obbligatorio = $o, condizione = $c, ordine = $ord, stato = CASE WHEN $o = 1 THEN 'attivo' ELSE stato END, updated_at = $t WHERE id = $id",
                ("$o", o), ("$c", condizione), ("$ord", ordine), ("$t", Adesso()), ("$id", mid));
        }
        return Results.Redirect("/admin/modelli-documenti?ok=" + Uri.EscapeDataString("Checklist salvata: le pratiche mostrano subito i moduli da compilare.") + "#checklist");
    }

    // ========================= compilazione sulla pratica ================================

    private static async Task<JsonNode?> ValoriPratica(Database db, SqliteConnection c, string praticaId)
    {
        // Sends the case record, its extra form values, the agency name and the staff data (under
        // _personale) to the service, which turns them into field values. It returns null if the
        // case is missing or the call fails; PaginaCompila treats null as being offline.
        var pratica = Pratiche.Leggi(c, praticaId);
        if (pratica == null) return null;
        var datiModuli = Righe(c, "SELECT chiave, valore FROM pratica_dati_moduli WHERE pratica_id = $p", ("$p", praticaId))
            .ToDictionary(r => (string)r["chiave"]!, r => r["valore"]);
        var agenzia = Strumenti.Leggi(db).GetValueOrDefault("agenzia_nome") ?? "";
        pratica["_personale"] = Personale.PerModuli(c, praticaId, pratica);
        var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/documenti/valori",
            new { pratica, dati_moduli = datiModuli, agenzia });
        return stato != 200 ? null : risposta?["valori"];
    }

    /// <summary>
    /// Returns the raw JSON element, or null when the property is absent. Callers serialize it and
    /// fall back to an empty object or array.
    /// </summary>
    private static object? Corpo(JsonElement d, string k)
    {
        if (!d.TryGetProperty(k, out var v)) return null;
        return v;
    }

    private static async Task<IResult> AnteprimaPratica(Database db, string id, string mid, JsonElement d)
    {
        Dictionary<string, object?>? m;
        using (var c = db.Apri())
            m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", mid));
        if (m == null) return Results.Json(new { errore = "Modello non trovato" }, statusCode: 404);
        // Preview of unsaved edits: the page's current values, subjects and extra entries are
        // added to the template body and rendered as PNG, and nothing is stored.
        var corpo = JsonNode.Parse(JsonSerializer.Serialize(CorpoModello(db, m), Js))!.AsObject();
        corpo["valori"] = JsonNode.Parse(JsonSerializer.Serialize(Corpo(d, "valori") ?? new { }));
        corpo["soggetti"] = JsonNode.Parse(JsonSerializer.Serialize(Corpo(d, "soggetti") ?? new { }));
        corpo["aggiuntivi"] = JsonNode.Parse(JsonSerializer.Serialize(Corpo(d, "aggiuntivi") ?? Array.Empty<object>()));
        corpo["pratica_id"] = id;
        corpo["formato"] = "png";
        var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/documenti/compila", corpo);
        if (stato != 200 || risposta == null)
            return Results.Json(new { errore = risposta?["errore"]?.GetValue<string>() ?? "Serve internet per l'anteprima del modulo." }, statusCode: 502);
        // Each base64 page becomes a data URL that the page can use directly as an image source.
        return Results.Json(new
        {
            pagine = risposta["pagine"]!.AsArray().Select(x => "data:image/png;base64," + x!.GetValue<string>()).ToArray(),
            firmatari = risposta["firmatari"]
        }, Js);
    }

    private static async Task<IResult> LeggiSoggetto(Database db, string id, JsonElement d)
    {
        // An empty back image is sent as null. Unlike leggi-documento, a failure answers 422, and
        // the fields come from the soggetto part of the response.
        var retro = Str(d, "image_retro");
        var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/ocr/documento",
            new { fronte = Str(d, "image"), retro = string.IsNullOrEmpty(retro) ? null : retro, pratica_id = id });
        if (stato != 200 || risposta == null)
            return Results.Json(new { errore = risposta?["errore"]?.GetValue<string>() ?? "Lettura non riuscita: controlla la connessione." }, statusCode: 422);
        return Results.Json(new { campi = risposta["soggetto"] }, Js);
    }

    /// <summary>
    /// Stores bytes encrypted under a new Guid name with the .enc extension, then inserts the row
    /// and returns the attachment id. Size and SHA-256 (lower-case hex) describe the plain content,
    /// not the encrypted file. The file is written before the row, and the method uses the caller's
    /// open connection.
    /// </summary>
    internal static async Task<string> SalvaAllegato(Database db, SqliteConnection c, string pratica, string tipo, string nome,
        byte[] contenuto, string mime, string origine)
    {
        var aid = Guid.NewGuid().ToString();
        var file = aid + ".enc";
        var percorso = Path.Combine(CartellaPratica(db, pratica), file);
        var cifrato = await Cifratura.Cifra(db, contenuto);
        File.WriteAllBytes(percorso, cifrato);
        Esegui(c, "INSERT INTO pratica_allegati (id, pratica_id, tipo, nome, file, mime, dimensione, sha256, origine, created_at) VALUES ($id, $p, $t, $n, $f, $m, $d, $h, $o, $c)",
            ("$id", aid), ("$p", pratica), ("$t", tipo), ("$n", nome), ("$f", file), ("$m", mime), ("$d", contenuto.Length),
            ("$h", Convert.ToHexString(SHA256.HashData(contenuto)).ToLowerInvariant()), ("$o", origine), ("$c", Adesso()));
        return aid;
    }

    private static async Task<IResult> SalvaCompilazione(Database db, string id, string mid, JsonElement d)
    {
        using var c = db.Apri();
        var m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", mid));
        if (m == null) return Results.Json(new { errore = "Modello non trovato" }, statusCode: 404);
        if (Pratiche.Leggi(c, id) == null) return Results.Json(new { errore = "Pratica non trovata" }, statusCode: 404);
        // The service builds the filled PDF from the template body plus dati. The same dati are
        // then stored encrypted in the row, so the form can be reopened or signed later without
        // sending them again.
        var corpo = JsonNode.Parse(JsonSerializer.Serialize(CorpoModello(db, m), Js))!.AsObject();
        var dati = new JsonObject
        {
            ["valori"] = JsonNode.Parse(JsonSerializer.Serialize(Corpo(d, "valori") ?? new { })),
            ["soggetti"] = JsonNode.Parse(JsonSerializer.Serialize(Corpo(d, "soggetti") ?? new { })),
            ["aggiuntivi"] = JsonNode.Parse(JsonSerializer.Serialize(Corpo(d, "aggiuntivi") ?? Array.Empty<object>()))
        };
        // Each value is cloned because a JsonNode can have only one parent, and dati is serialized
        // again below for the row.
        foreach (var (k, v) in dati)
            corpo[k] = v?.DeepClone();
        corpo["pratica_id"] = id;
        corpo["formato"] = "pdf";
        var (stato, pdf, _, errore) = await AiEvviria.Chiama(db, HttpMethod.Post, "/documenti/compila",
            new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json"));
        if (stato != 200) return Results.Json(new { errore = errore ?? "Compilazione non riuscita" }, statusCode: 502);

        var nomeModello = (string)m["nome"]!;
        var aid = await SalvaAllegato(db, c, id, "modulo", nomeModello, pdf, "application/pdf", "pc");

        // foto dei documenti d'identità delle persone indicate sul modulo (fronte e retro)
        if (d.TryGetProperty("documenti", out var documenti) && documenti.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in documenti.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Array) continue;
                int i = 0;
                // At most two photos are kept per person: the first one stored is labelled fronte
                // and the next retro. i only advances for a photo that passes the check, so if the
                // first photo is rejected the second becomes the front.
                foreach (var foto in p.Value.EnumerateArray().Take(2))
                {
                    var s = foto.GetString() ?? "";
                    // Only JPEG data URLs of up to 6,000,000 characters are kept; others are
                    // skipped without an error.
                    if (!s.StartsWith("data:image/jpeg;base64,") || s.Length > 6000000) continue;
                    // The label uses that subject's cognome_nome from the submitted data, or
                    // "Persona" plus the subject key.
                    var chi = dati["soggetti"]?[p.Name]?["cognome_nome"]?.GetValue<string>() ?? "Persona " + p.Name;
                    var nome = chi + (i++ == 0 ? " (fronte)" : " (retro)") + " — " + nomeModello;
                    // Substring(23) removes exactly the "data:image/jpeg;base64," prefix checked
                    // above, leaving the base64 text.
                    await SalvaAllegato(db, c, id, "ci_soggetto", nome, Convert.FromBase64String(s.Substring(23)), "image/jpeg", "pc");
                }
            }
        }

        var cid = Guid.NewGuid().ToString();
        // The template version is recorded with the filled form; Firma sends this version rather
        // than the template's current one.
        Esegui(c, "INSERT INTO pratica_moduli_compilati (id, pratica_id, modello_id, modello_versione, nome, dati, stato, allegato_id, created_at, updated_at)\nVALUES ($id, $p, $m, $v, $n, $d, 'compilato', $a, $t, $t)",
            ("$id", cid), ("$p", id), ("$m", mid), ("$v", m["versione"]), ("$n", nomeModello),
            ("$d", await Cifratura.CifraTesto(db, dati.ToJsonString())), ("$a", aid), ("$t", Adesso()));
        var sostituisce = Str(d, "sostituisce");
        // The older filled form is marked 'sostituito' only if it belongs to the same case and is
        // still unsigned; Fascicolo then leaves it out.
        if (!string.IsNullOrEmpty(sostituisce))
            Esegui(c, "UPDATE pratica_moduli_compilati SET stato = 'sostituito', updated_at = $t WHERE id = $id AND pratica_id = $p AND stato = 'compilato'",
                ("$t", Adesso()), ("$id", sostituisce), ("$p", id));
        return Results.Json(new
        {
            ok = true,
            id = cid,
            allegato = aid,
            pdf = "/admin/pratiche/" + id + "/allegati/" + aid,
            firma = $"/admin/pratiche/{id}/moduli-compilati/{cid}/firma"
        }, Js);
    }

    private static async Task<(Dictionary<string, object?>?, Dictionary<string, object?>?, JsonNode?)> Compilazione(
        Database db, SqliteConnection c, string id, string cid)
    {
        // Loads a filled form, scoped to the case, together with its template and its decrypted
        // data. The template lookup ignores deleted, so forms filled from a deleted template can
        // still be shown and signed.
        var comp = Riga(c, "SELECT * FROM pratica_moduli_compilati WHERE id = $id AND pratica_id = $p", ("$id", cid), ("$p", id));
        if (comp == null) return (null, null, null);
        var m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id", ("$id", comp["modello_id"]));
        JsonNode? dati = null;
        try
        {
            // Any decryption or parse failure is swallowed and dati stays null, which the callers
            // answer with 404.
            dati = JsonNode.Parse(await Cifratura.DecifraTesto(db, (string)comp["dati"]!));
        }
        catch { }
        return (comp, m, dati);
    }

    private static async Task<IResult> Firma(Database db, string id, string cid, JsonElement d, string? dispositivo = null)
    {
        using var c = db.Apri();
        var (comp, m, dati) = await Compilazione(db, c, id, cid);
        if (comp == null || m == null || dati == null)
            return Results.Json(new { errore = "Compilazione non trovata" }, statusCode: 404);
        if ((string?)comp["stato"] != "compilato")
            return Results.Json(new { errore = "Questo modulo è già stato firmato o sostituito." }, statusCode: 409);
        var pratica = Pratiche.Leggi(c, id);
        var corpo = JsonNode.Parse(JsonSerializer.Serialize(CorpoModello(db, m), Js))!.AsObject();
        // The version saved with the filled form wins; the template's current version is used only
        // when that column is null.
        corpo["versione"] = Convert.ToInt32(comp["modello_versione"] ?? m["versione"]);
        foreach (var k in new[] { "valori", "soggetti", "aggiuntivi" })
            corpo[k] = dati[k]?.DeepClone();
        // The signatures are passed on as the page sent them; when none are sent, an empty object
        // goes instead.
        corpo["firme"] = JsonNode.Parse(JsonSerializer.Serialize(Corpo(d, "firme") ?? new { }));
        corpo["pratica_id"] = id;
        corpo["pratica_numero"] = pratica.GetValueOrDefault("numero") as string;
        corpo["nome_modello"] = (string)m["nome"]!;
        corpo["agenzia"] = Strumenti.Leggi(db).GetValueOrDefault("agenzia_nome") ?? "";
        // operatore is the OS account running this process.
        corpo["operatore"] = Environment.UserName;
        corpo["dispositivo"] = dispositivo ?? "VelleLor su " + Environment.MachineName;
        var (stato, pdf, _, errore) = await AiEvviria.Chiama(db, HttpMethod.Post, "/documenti/firma",
            new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json"));
        // A 422 from the service is passed on unchanged; any other failure becomes 502.
        if (stato != 200)
            return Results.Json(new { errore = errore ?? "Firma non riuscita" }, statusCode: stato == 422 ? 422 : 502);
        // The signed PDF is stored first; the row then moves to 'firmato' only if it is still
        // 'compilato'.
        var firmato = await SalvaAllegato(db, c, id, "modulo_firmato", (string)m["nome"]!, pdf, "application/pdf", "firma");
        // If another signing got there first, the UPDATE changes 0 rows and the new attachment is
        // soft-deleted, so at most one signed copy is ever linked to the form.
        if (Esegui(c, "UPDATE pratica_moduli_compilati SET stato = 'firmato', allegato_firmato_id = $a, firmato_at = $t, updated_at = $t WHERE id = $id AND stato = 'compilato'",
                ("$a", firmato), ("$t", Adesso()), ("$id", cid)) == 0)
        {
            Esegui(c, "UPDATE pratica_allegati SET deleted = 1 WHERE id = $a", ("$a", firmato));
            return Results.Json(new { errore = "Questo modulo è già stato firmato." }, statusCode: 409);
        }
        // The outcome is recorded on every successful signing, including one made on the PC, so a
        // tablet request for the same form reports it as done.
        EsitiTablet[cid] = new EsitoTablet("fatto", "/admin/pratiche/" + id + "/allegati/" + firmato, null);
        return Results.Json(new { ok = true, pdf = "/admin/pratiche/" + id + "/allegati/" + firmato, torna = "/#pratica/" + id }, Js);
    }

    private static async Task<IResult> ApriAllegato(Database db, string id, string aid, bool scarica)
    {
        using var c = db.Apri();
        var a = Riga(c, "SELECT * FROM pratica_allegati WHERE id = $a AND pratica_id = $p AND deleted = 0", ("$a", aid), ("$p", id));
        if (a == null) return Results.NotFound();
        var percorso = Path.Combine(CartellaPratica(db, id), (string)a["file"]!);
        // The row can outlive its file; that case gets an explanatory page instead of a 404.
        if (!File.Exists(percorso)) return Html(PaginaErrore("Il file di questo documento non c'è più su questo PC."));
        byte[] contenuto;
        try
        {
            contenuto = await Cifratura.Decifra(db, File.ReadAllBytes(percorso));
        }
        catch (CryptographicException ex)
        {
            // A decryption error is shown as an HTML page with its message.
            return Html(PaginaErrore(ex.Message));
        }
        var mime = (string)a["mime"]!;
        // The extension comes from the stored MIME type: pdf, png, or jpg for anything else.
        var est = mime == "application/pdf" ? ".pdf" : mime == "image/png" ? ".png" : ".jpg";
        // Keeps only letters, digits, spaces, _ and -, so "Delega: A/B" becomes "Delega AB". An
        // empty result falls back to "documento".
        var nome = Regex.Replace(a["nome"] as string ?? "documento", "[^\\p{L}\\p{N} _-]+", "").Trim();
        return Results.File(contenuto, mime, scarica ? (nome.Length > 0 ? nome : "documento") + est : null);
    }

    private static async Task<IResult> CaricaAllegato(Database db, string id, HttpRequest req)
    {
        if (!req.HasFormContentType) return Results.BadRequest(Pratiche.Errore("Dati non validi", null));
        var form = await req.ReadFormAsync();
        var file = form.Files.GetFile("file");
        var tipo = form["tipo"].ToString();
        // An unknown type is stored as 'altro' rather than rejected.
        if (!TipiAllegato.ContainsKey(tipo)) tipo = "altro";
        if (file == null || file.Length == 0) return Results.BadRequest(Pratiche.Errore("Scegli il file", null));
        if (file.Length > 25 * 1024 * 1024) return Results.BadRequest(Pratiche.Errore("File troppo grande (massimo 25 MB)", null));
        // The MIME type comes from the client's declared Content-Type, and only PDF, PNG and JPEG
        // are accepted.
        var mime = file.ContentType switch
        {
            "application/pdf" => "application/pdf",
            "image/png" => "image/png",
            "image/jpeg" => "image/jpeg",
            _ => ""
        };
        if (mime == "") return Results.BadRequest(Pratiche.Errore("Usa un PDF o una foto JPG/PNG", null));
        using var c = db.Apri();
        if (Pratiche.Leggi(c, id) == null) return Results.NotFound(Pratiche.Errore("Pratica non trovata", null));
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var nomeForm = form["nome"].ToString();
        // Without a name in the form, the label of the attachment type is used; either way it is
        // cut to 150 characters.
        var nome = !string.IsNullOrEmpty(nomeForm) ? nomeForm : TipiAllegato[tipo];
        var aid = await SalvaAllegato(db, c, id, tipo, nome.Substring(0, Math.Min(nome.Length, 150)), ms.ToArray(), mime, "pc");
        return Results.Ok(new { ok = true, id = aid });
    }

    /// <summary>Stato dei documenti della pratica: documenti d'identità richiesti e moduli obbligatori, con allegati e compilazioni.</summary>
    private static IResult Fascicolo(Database db, string id)
    {
        using var c = db.Apri();
        var pratica = Pratiche.Leggi(c, id);
        if (pratica == null) return Results.NotFound(Pratiche.Errore("Pratica non trovata", null));
        var imp = Strumenti.Leggi(db);
        var allegati = Righe(c, "SELECT id, tipo, nome, mime, dimensione, origine, created_at FROM pratica_allegati WHERE pratica_id = $p AND deleted = 0 ORDER BY created_at DESC", ("$p", id));
        // Attachment types present in the case. These decide when a required document, or a
        // bundled form with matching Allegati, counts as done.
        var tipiPresenti = allegati.Select(a => (string)a["tipo"]!).ToHashSet();
        var compilati = Righe(c, "SELECT id, modello_id, nome, stato, allegato_id, allegato_firmato_id, created_at, firmato_at FROM pratica_moduli_compilati WHERE pratica_id = $p AND stato != 'sostituito' ORDER BY created_at DESC", ("$p", id));
        var modelli = Righe(c, "SELECT id, nome, codice, stato, obbligatorio, condizione, ordine FROM modelli_moduli WHERE deleted = 0 ORDER BY obbligatorio DESC, ordine, nome");
        // Cremation is detected from the case's sepoltura containing "crem" in any case, such as
        // "Cremazione".
        bool cremazione = (pratica.GetValueOrDefault("sepoltura") as string ?? "").Contains("crem", StringComparison.OrdinalIgnoreCase);

        var elenco = new List<object>();
        foreach (var (codice, nome) in DocumentiRichiesti)
        {
            // Required documents are on when the setting is missing; a stored '0' hides the row.
            if (imp.GetValueOrDefault("moduli.richiesto_" + codice, "1") != "1") continue;
            elenco.Add(new
            {
                tipo = "documento",
                chiave = codice,
                nome,
                stato = tipiPresenti.Contains(codice) ? "fatto" : "mancante",
                modello = (string?)null,
                compilato = (string?)null
            });
        }
        // Only mandatory templates are listed, drafts included; a cremation-only template is
        // skipped for other cases.
        foreach (var m in modelli.Where(x => Convert.ToInt32(x["obbligatorio"]) == 1))
        {
            if (m["condizione"] as string == "cremazione" && !cremazione) continue;
            var suoi = compilati.Where(x => (string)x["modello_id"]! == (string)m["id"]!).ToList();
            var firmato = suoi.FirstOrDefault(x => (string)x["stato"]! == "firmato");
            var daFirmare = suoi.FirstOrDefault(x => (string)x["stato"]! == "compilato");
            // A template is 'fatto' if any filled copy that has not been replaced is signed,
            // otherwise 'da_firmare' if one awaits a signature, otherwise 'mancante'. compilati is
            // newest first, so compilato points to the newest signed or pending copy.
            var stato = firmato != null ? "fatto" : daFirmare != null ? "da_firmare" : "mancante";
            // un modulo predefinito conta come fatto anche se è stato caricato come allegato
            var predef = Predefiniti.FirstOrDefault(x => x.Codice == m["codice"] as string);
            // For example, the bundled delega counts as done once a 'delega' attachment exists,
            // even with no filled copy.
            if (stato != "fatto" && predef != null && predef.Allegati.Any(tipiPresenti.Contains)) stato = "fatto";
            elenco.Add(new
            {
                tipo = "modulo",
                chiave = "m" + m["id"],
                nome = m["nome"],
                stato,
                modello = m["id"],
                compilato = (firmato ?? daFirmare)?["id"]
            });
        }
        // modelli lists only active templates, offered for filling; collegato is true when a
        // service key is set.
        return Results.Json(new
        {
            elenco,
            modelli = modelli.Where(x => (string)x["stato"]! == "attivo").Select(x => new { id = x["id"], nome = x["nome"] }),
            compilati,
            allegati,
            tipi = TipiAllegato,
            collegato = !string.IsNullOrWhiteSpace(imp.GetValueOrDefault("evviria_chiave"))
        }, Js);
    }

    // ========================= pagine ================================

    private static string Modello(WebApplication app, string nome) =>
        File.ReadAllText(Path.Combine(app.Environment.WebRootPath, "documenti", nome + ".html"));

    /// <summary>
    /// Escaping "&lt;/" keeps the JSON from closing the script element it is embedded in on the
    /// page.
    /// </summary>
    private static string JsonPagina(object dati) => JsonSerializer.Serialize(dati, Js).Replace("</", "<\\/");

    private static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");

    /// <summary>
    /// The message is HTML-encoded, so exception and service texts appear as plain text.
    /// </summary>
    private static string PaginaErrore(string msg) =>
        "<!DOCTYPE html><meta charset=\"utf-8\"><title>VelleLor</title><body style=\"font-family:sans-serif;padding:2rem;background:#f0ece6;color:#1a1a2e\"><h2>Non è stato possibile</h2><p>"
        + System.Net.WebUtility.HtmlEncode(msg) + "</p><p><a href=\"javascript:history.back()\">← Indietro</a></p></body>";

    /// <summary>Elenco dei campi della pratica dal servizio; senza connessione si usa l'ultima copia salvata.</summary>
    private static async Task<JsonNode?> Campi(Database db)
    {
        // Each successful answer refreshes campi.json, and that cached copy is used when the
        // service cannot be reached.
        var cache = Path.Combine(db.DataDir, "documenti", "campi.json");
        var (stato, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Get, "/documenti/campi", null);
        if (stato == 200 && risposta != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            File.WriteAllText(cache, risposta.ToJsonString());
            return risposta;
        }
        // If the service has never answered, this returns null, and the editor and filling pages
        // show an offline error.
        return File.Exists(cache) ? JsonNode.Parse(File.ReadAllText(cache)) : null;
    }

    private static IResult PaginaElenco(WebApplication app, Database db, string? ok, string? errore)
    {
        using var c = db.Apri();
        var modelli = Righe(c, "SELECT id, nome, descrizione, codice, stato, obbligatorio, condizione, ordine FROM modelli_moduli WHERE deleted = 0 ORDER BY obbligatorio DESC, ordine, nome");
        var imp = Strumenti.Leggi(db);
        // Codes already used by a non-deleted template mark the matching bundled entries as
        // imported.
        var codici = modelli.Select(m => m["codice"] as string).Where(x => x != null).ToHashSet();
        var dati = new
        {
            modelli,
            ok,
            errore,
            richiesti = DocumentiRichiesti.Select(d => new
            {
                chiave = d.Key,
                nome = d.Value,
                attivo = imp.GetValueOrDefault("moduli.richiesto_" + d.Key, "1") == "1"
            }),
            predefiniti = Predefiniti.Select(p => new
            {
                codice = p.Codice,
                nome = p.Nome,
                obbligatorio = p.Obbligatorio,
                condizione = p.Condizione,
                descrizione = p.Descrizione,
                importato = codici.Contains(p.Codice)
            }),
            collegato = !string.IsNullOrWhiteSpace(imp.GetValueOrDefault("evviria_chiave"))
        };
        // The __DATI__ placeholder in the HTML template is replaced with the page's JSON data.
        return Html(Modello(app, "modelli").Replace("__DATI__", JsonPagina(dati)));
    }

    private static async Task<IResult> PaginaEditor(WebApplication app, Database db, string id, string? ok, string? errore)
    {
        Dictionary<string, object?>? m;
        using (var c = db.Apri())
            m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", id));
        if (m == null)
            return Results.Redirect("/admin/modelli-documenti?errore=" + Uri.EscapeDataString("Modello non trovato"));
        var campi = await Campi(db);
        if (campi == null)
            return Html(PaginaErrore("Per aprire l'editor la prima volta serve internet (elenco dei dati della pratica dal servizio EvviRia)."));
        // A template that was never analysed gets an empty structure on a 1×1 page and an empty
        // map, so the editor still opens.
        var dati = new
        {
            modello = new { id = m["id"], nome = m["nome"], descrizione = m["descrizione"], stato = m["stato"], codice = m["codice"] },
            struttura = JsonNode.Parse(m["struttura"] as string ?? "{\"righe\":[],\"caselle\":[],\"larghezza\":1,\"altezza\":1,\"contesto\":\"\"}"),
            mappa = JsonNode.Parse(m["mappa"] as string ?? "{\"soggetti\":[],\"liberi\":[],\"elementi\":[]}"),
            chat = JsonNode.Parse(m["chat"] as string ?? "[]"),
            campi = campi["campi"],
            campi_soggetto = campi["campi_soggetto"],
            ok,
            errore
        };
        return Html(Modello(app, "modello").Replace("__DATI__", JsonPagina(dati)));
    }

    private static async Task<IResult> PaginaCompila(WebApplication app, Database db, string id, string mid, string? cid)
    {
        using var c = db.Apri();
        var m = Riga(c, "SELECT * FROM modelli_moduli WHERE id = $id AND deleted = 0", ("$id", mid));
        var p = Pratiche.Leggi(c, id);
        if (m == null || p == null) return Results.NotFound();
        // Both the case values and the field list are needed; the field list can come from cache,
        // but the values need the service.
        var fissi = await ValoriPratica(db, c, id);
        var campi = await Campi(db);
        if (fissi == null || campi == null)
            return Html(PaginaErrore("Per compilare un modulo serve internet: i dati della pratica vengono messi sul modulo dal servizio EvviRia (senza essere salvati lì)."));
        JsonNode? comp = null;
        if (!string.IsNullOrEmpty(cid))
        {
            // With ?c={id} a filled form is reopened: its saved values override the freshly
            // computed ones key by key, and its subjects and extra entries are passed to the page.
            // An id from another case, or one whose data cannot be read, is ignored and the form
            // opens fresh.
            var (riga, _, salvati) = await Compilazione(db, c, id, cid);
            if (riga != null && salvati != null)
            {
                foreach (var (k, v) in salvati["valori"]?.AsObject() ?? new JsonObject())
                    fissi[k] = v?.DeepClone();
                comp = new JsonObject
                {
                    ["id"] = cid,
                    ["created_at"] = riga["created_at"] as string,
                    ["soggetti"] = salvati["soggetti"]?.DeepClone(),
                    ["aggiuntivi"] = salvati["aggiuntivi"]?.DeepClone()
                };
            }
        }
        var pagina = new
        {
            modello = new { id = m["id"], nome = m["nome"] },
            mappa = JsonNode.Parse(m["mappa"] as string ?? "{}"),
            valori = fissi,
            campi = campi["campi"],
            campi_soggetto = campi["campi_soggetto"],
            pratica = new
            {
                id,
                numero = p.GetValueOrDefault("numero"),
                defunto = $"{p.GetValueOrDefault("cognome")} {p.GetValueOrDefault("nome")}".Trim()
            },
            compilazione = comp
        };
        return Html(Modello(app, "compila").Replace("__DATI__", JsonPagina(pagina)));
    }

    private static async Task<IResult> PaginaFirma(WebApplication app, Database db, string id, string cid, bool tablet = false)
    {
        using var c = db.Apri();
        var (comp, m, dati) = await Compilazione(db, c, id, cid);
        if (comp == null || m == null || dati == null) return Results.NotFound();
        // The stored data are rendered as PNG pages for signing. If the service fails, the page
        // still opens, with no pages and an error text.
        var corpo = JsonNode.Parse(JsonSerializer.Serialize(CorpoModello(db, m), Js))!.AsObject();
        foreach (var k in new[] { "valori", "soggetti", "aggiuntivi" })
            corpo[k] = dati[k]?.DeepClone();
        corpo["pratica_id"] = id;
        corpo["formato"] = "png";
        var (esito, risposta) = await AiEvviria.ChiamaJson(db, HttpMethod.Post, "/documenti/compila", corpo);
        var pagina = new
        {
            modello = new { id = m["id"], nome = m["nome"] },
            pratica_id = id,
            stato = comp["stato"],
            tablet,
            pagine = esito != 200 || risposta == null
                ? Array.Empty<string>()
                : risposta["pagine"]!.AsArray().Select(x => "data:image/png;base64," + x!.GetValue<string>()).ToArray(),
            firmatari = esito != 200 ? null : risposta?["firmatari"],
            errore = esito != 200 ? risposta?["errore"]?.GetValue<string>() ?? "Serve internet per preparare il modulo da firmare." : null
        };
        return Html(Modello(app, "firma").Replace("__DATI__", JsonPagina(pagina)));
    }

    /// <summary>
    /// Returns the property only when d is an object and the value is a JSON string; any other kind
    /// gives null.
    /// </summary>
    private static string? Str(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ========================= database ================================

    private static int Esegui(SqliteConnection c, string sql, params (string, object?)[] par)
    {
        // Runs one statement with named parameters, sending null as DBNull, and returns the number
        // of rows changed.
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nome, valore) in par)
            cmd.Parameters.AddWithValue(nome, valore ?? DBNull.Value);
        // The row count decides whether the sync is triggered: a statement on modelli_moduli that
        // changes nothing, such as an UPDATE of an unknown id, does not trigger it.
        int n = cmd.ExecuteNonQuery();
        // ogni modifica ai modelli avvia la sincronizzazione in background
        if (n > 0 && sql.Contains("modelli_moduli")) SincroModelli.Presto();
        return n;
    }

    private static List<Dictionary<string, object?>> Righe(SqliteConnection c, string sql, params (string, object?)[] par)
    {
        // Reads every row into a dictionary keyed by column name, with SQL NULL as null. Values
        // keep the provider's types (for example integers as long), which is why callers use
        // Convert.ToInt32, and why existence checks select "1 AS x" to get a named column.
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nome, valore) in par)
            cmd.Parameters.AddWithValue(nome, valore ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var righe = new List<Dictionary<string, object?>>();
        while (r.Read())
        {
            var riga = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++)
                riga[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            righe.Add(riga);
        }
        return righe;
    }

    /// <summary>
    /// Returns the first row or null; the whole result is still read, so queries here select by id
    /// or use the row only as an existence check.
    /// </summary>
    private static Dictionary<string, object?>? Riga(SqliteConnection c, string sql, params (string, object?)[] par) =>
        Righe(c, sql, par).FirstOrDefault();
}
