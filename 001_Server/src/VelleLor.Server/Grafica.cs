/*
 * Serves the editor pages for manifesto and ricordino designs, plus the JSON endpoints those pages
 * call to save designs, manage templates, image resources and prayers, and request generated text.
 * Registra maps every route at startup, and each handler opens its own connection through db.Apri
 * per request. Handlers run parameterized SQL through the Comando, Esegui, Scalare, Righe and Riga
 * helpers, which return rows as dictionaries keyed by column name. Saved designs live in
 * grafica_lavori, where a main manifesto has a null parent_id and linked ones point to it;
 * templates live in grafica_modelli and are soft-deleted through eliminato. Preview images and
 * uploaded resources are written under DataDir/grafica/anteprime and /risorse and stored in rows
 * as /media/grafica URLs, which TogliFile maps back to files when a row replaces or drops them.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

public static class Grafica
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared, so anonymous objects reach
    /// the browser with their snake_case keys (pratica_id, canvas_json, titolo_collegato) instead
    /// of being camel-cased.
    /// </summary>
    static readonly JsonSerializerOptions Js = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Returns DataDir/grafica/{sotto} and creates it when absent; CreateDirectory does nothing for
    /// an existing folder, so callers can call this before every write.
    /// </summary>
    static string Cartella(Database db, string sotto)
    {
        var d = Path.Combine(db.DataDir, "grafica", sotto);
        Directory.CreateDirectory(d);
        return d;
    }
    /// <summary>
    /// Local time in a fixed, culture-independent yyyy-MM-dd HH:mm:ss form; because fields run from
    /// largest to smallest, these strings sort correctly as plain text, which the MAX(updated_at)
    /// and ORDER BY updated_at queries rely on.
    /// </summary>
    static string Adesso() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Must run once during startup, before the app starts serving; every handler captures db and
    /// opens a fresh connection per request.
    /// </summary>
    public static void Registra(WebApplication app, Database db)
    {
        // ---------- pagine ----------
        app.MapGet("/grafica/manifesto", (string? pratica) => Pagina(app, db, pratica, "manifesto"));
        // Shares Pagina with the manifesto route; tipo selects grafica/ricordino.html and the 7x10
        // default format, and pratica is optional.
        app.MapGet("/grafica/ricordino", (string? pratica) => Pagina(app, db, pratica, "ricordino"));

        // ---------- riepilogo (l'etichetta ✓ su servizio e home) ----------
        app.MapGet("/api/grafica/riepilogo", () =>
        {
            using var c = db.Apri();
            // One row per (pratica_id, tipo) with the number of works, the latest updated_at and,
            // through the correlated subquery, the preview of the most recently updated work,
            // where the higher id wins a tie on updated_at.
            var righe = Righe(c, @"SELECT pratica_id, tipo, COUNT(*) AS quanti, MAX(updated_at) AS ultimo,
       (SELECT l2.anteprima FROM grafica_lavori l2 WHERE l2.pratica_id = l.pratica_id AND l2.tipo = l.tipo
        ORDER BY l2.updated_at DESC, l2.id DESC LIMIT 1) AS anteprima
FROM grafica_lavori l GROUP BY pratica_id, tipo");
            // The result shape is pratica id, then tipo, then {quanti, ultimo, anteprima}, for
            // example {"P1": {"manifesto": {...}, "ricordino": {...}}}; a null pratica_id is
            // grouped under the empty-string key.
            var mappa = new Dictionary<string, Dictionary<string, object?>>();
            foreach (var r in righe)
            {
                var pid = (r["pratica_id"] as string) ?? "";
                if (!mappa.TryGetValue(pid, out var d)) { d = new Dictionary<string, object?>(); mappa[pid] = d; }
                // ultimo is reformatted to dd/MM/yyyy by DataIt and becomes an empty string when
                // it cannot be parsed.
                d[(string)r["tipo"]!] = new { quanti = r["quanti"], ultimo = DataIt(r["ultimo"] as string), anteprima = r["anteprima"] };
            }
            return Results.Json(mappa, Js);
        });

        // ---------- file di anteprime e risorse ----------
        app.MapGet("/media/grafica/{cartella}/{file}", (string cartella, string file) =>
        {
            // Only these two subfolders are served, so requests reach no other folder under
            // grafica.
            if (cartella != "anteprime" && cartella != "risorse") return Results.NotFound();
            // A file name containing .. or a path separator is refused, so Path.Combine stays
            // inside the chosen folder.
            if (file.Contains("..") || file.Contains('/') || file.Contains('\\')) return Results.NotFound();
            var p = Path.Combine(db.DataDir, "grafica", cartella, file);
            if (!File.Exists(p)) return Results.NotFound();
            // The content type comes from the extension alone; anything other than png, webp or
            // svg is sent as image/jpeg.
            var ct = Path.GetExtension(p).ToLowerInvariant() switch
            {
                ".png" => "image/png", ".webp" => "image/webp", ".svg" => "image/svg+xml", _ => "image/jpeg"
            };
            return Results.File(p, ct);
        });

        // ---------- manifesto: salva / leggi ----------
        app.MapPost("/admin/pratiche/{id}/manifesto", (string id, JsonElement d) => SalvaManifesto(db, id, d));

        // Restituisce l'ultimo manifesto principale salvato della pratica.
        app.MapGet("/admin/pratiche/{id}/manifesto-load", (string id) =>
        {
            using var c = db.Apri();
            // Latest main manifesto of the pratica: parent_id IS NULL excludes linked ones and the
            // highest id wins; Pagina uses the same filter.
            var r = Riga(c, @"SELECT dati, formato FROM grafica_lavori
WHERE pratica_id = $p AND tipo = 'manifesto' AND parent_id IS NULL ORDER BY id DESC LIMIT 1",
                ("$p", id));
            // A missing row and a row with null dati both answer found=false; a null formato falls
            // back to a3l.
            return r == null || r["dati"] == null
                ? Results.Json(new { found = false, dati = (string?)null }, Js)
                : Results.Json(new { found = true, dati = r["dati"], formato = r["formato"] ?? "a3l" }, Js);
        });

        // Carica un manifesto qualsiasi per id.
        app.MapGet("/admin/manifesti/{mid:long}/load-by-id", (long mid) =>
        {
            using var c = db.Apri();
            // Unlike manifesto-load, this reads any row by id, main or linked and of any tipo, and
            // also returns parent_id and titolo_collegato so the editor can tell which kind it
            // opened.
            var r = Riga(c, "SELECT dati, formato, parent_id, titolo_collegato FROM grafica_lavori WHERE id = $id",
                ("$id", mid));
            return r == null || r["dati"] == null
                ? Results.Json(new { found = false, dati = (string?)null }, Js)
                : Results.Json(new { found = true, dati = r["dati"], formato = r["formato"] ?? "a3l",
                    parent_id = r["parent_id"], titolo_collegato = r["titolo_collegato"] }, Js);
        });

        // ---------- manifesti principali + collegati di una pratica ----------
        app.MapGet("/admin/pratiche/{id}/manifesti-collegati", (string id) =>
        {
            using var c = db.Apri();
            // main is the same latest main manifesto that manifesto-load returns, or null;
            // anteprima is exposed under the name pdf_path.
            var main = Riga(c, @"SELECT id, anteprima AS pdf_path, titolo_collegato, 0 AS is_public FROM grafica_lavori
WHERE pratica_id = $p AND tipo = 'manifesto' AND parent_id IS NULL ORDER BY id DESC LIMIT 1", ("$p", id));
            // Linked manifestos of the pratica in creation order; the filter only requires a
            // non-null parent_id, not that it points at main.
            var collegati = Righe(c, @"SELECT id, anteprima AS pdf_path, titolo_collegato, parent_id, 0 AS is_public FROM grafica_lavori
WHERE pratica_id = $p AND tipo = 'manifesto' AND parent_id IS NOT NULL ORDER BY id", ("$p", id));
            return Results.Json(new
            {
                main,
                collegati,
                count_pubblicati = collegati.Count(x => Convert.ToInt64(x["is_public"]) == 1)
            }, Js);
        });

        // ---------- API per grafica-admin.js (template + PDF) ----------
        app.MapGet("/admin/api/manifesti-salvati", () =>
        {
            using var c = db.Apri();
            // The last 20 manifestos of any pratica, newest id first, main and linked alike; the
            // LEFT JOIN keeps works whose pratica row is missing, and nome becomes "Pratica" when
            // the joined surname and name are blank.
            return Results.Json(Righe(c, @"SELECT l.id, l.pratica_id, l.updated_at, l.anteprima, TRIM(COALESCE(p.cognome,'') || ' ' || COALESCE(p.nome,'')) AS nome
FROM grafica_lavori l LEFT JOIN pratiche p ON p.id = l.pratica_id
WHERE l.tipo = 'manifesto' ORDER BY l.id DESC LIMIT 20")
                .Select(r => new { id = r["id"], pratica_id = r["pratica_id"],
                    nome = string.IsNullOrWhiteSpace(r["nome"] as string) ? "Pratica" : r["nome"], date = DataIt(r["updated_at"] as string), preview = r["anteprima"] }), Js);
        });
        // Answers is_public = false for any id without reading the database.
        app.MapGet("/admin/manifesti/{id}/stato-pubblico", (string id) => Results.Json(new { is_public = false }, Js));
        app.MapDelete("/admin/manifesti/{mid:long}/elimina", (long mid) =>
        {
            using var c = db.Apri();
            // Deletion is refused with 409 while linked manifestos still point at this one, so
            // children must be removed first and no row is left with a dangling parent_id.
            var figli = Convert.ToInt64(Scalare(c, "SELECT COUNT(*) FROM grafica_lavori WHERE parent_id = $id", ("$id", mid)));
            if (figli > 0) return Results.Json(new { message = $"Questo manifesto ha {figli} manifesti collegati. Eliminali prima." }, Js, statusCode: 409);
            var r = Riga(c, "SELECT anteprima FROM grafica_lavori WHERE id = $id", ("$id", mid));
            if (r == null) return Results.Json(new { message = "Manifesto non trovato" }, Js, statusCode: 404);
            // The preview file is removed before the row; TogliFile ignores null or
            // non-/media/grafica URLs, so a row without a preview still deletes normally.
            TogliFile(db, r["anteprima"] as string);
            Esegui(c, "DELETE FROM grafica_lavori WHERE id = $id", ("$id", mid));
            return Results.Json(new { success = true }, Js);
        });

        app.MapGet("/admin/api/template-lista", () =>
        {
            using var c = db.Apri();
            // Only manifesto templates that are not soft-deleted, newest first, with created_at
            // shown as dd/MM/yyyy.
            return Results.Json(Righe(c, @"SELECT id, nome, anteprima, created_at FROM grafica_modelli
WHERE tipo = 'manifesto' AND eliminato = 0 ORDER BY created_at DESC")
                .Select(r => new { id = r["id"], nome = r["nome"], preview = r["anteprima"], data = DataIt(r["created_at"] as string) }), Js);
        });
        app.MapGet("/admin/api/template-carica/{id:long}", (long id) =>
        {
            using var c = db.Apri();
            // eliminato = 0 makes a soft-deleted template unreadable here; an id that is not found
            // answers success=false with status 200.
            var r = Riga(c, "SELECT id, nome, dati FROM grafica_modelli WHERE id = $id AND eliminato = 0", ("$id", id));
            return r == null ? Results.Json(new { success = false }, Js) : Results.Json(new { success = true, template_id = r["id"], name = r["nome"], canvas_json = r["dati"] }, Js);
        });
        // salva template: due nomi (cosi' funziona con qualunque versione dell'editor)
        app.MapPost("/admin/api/template-salva", (JsonElement d) => SalvaModello(db, Testo(d, "name") ?? "Template", Testo(d, "canvas_json"), Testo(d, "preview"), Testo(d, "format")));
        // Same as template-salva, except that the preview image is read from thumbnail instead of
        // preview.
        app.MapPost("/admin/api/manifesto-templates", (JsonElement d) => SalvaModello(db, Testo(d, "name") ?? "Template", Testo(d, "canvas_json"), Testo(d, "thumbnail"), Testo(d, "format")));
        app.MapDelete("/admin/api/template-elimina/{id:long}", (long id) =>
        {
            using var c = db.Apri();
            // Soft delete: the row stays with eliminato = 1. There is no tipo filter, so any
            // template id is marked, and an unknown id still reports success.
            Esegui(c, "UPDATE grafica_modelli SET eliminato = 1, updated_at = $t WHERE id = $id", ("$id", id), ("$t", Adesso()));
            return Results.Json(new { success = true }, Js);
        });

        // ---------- risorse per Photopea ----------
        app.MapGet("/admin/api/santi", () =>
        {
            using var c = db.Apri();
            // Uploaded santo images are mapped to the same shape as library entries (null gruppo,
            // festa and anteprima, catalogo=false), with categoria exposed as path; each is typed
            // as object so the library list and these rows can be concatenated, library first.
            var caricati = Righe(c, "SELECT id, nome, file, categoria FROM grafica_risorse WHERE tipo = 'santo' ORDER BY nome")
                .Select(r => (object)new { id = r["id"], nome = r["nome"], url = "/media/grafica/risorse/" + r["file"], path = r["categoria"],
                    gruppo = (string?)null, festa = (string?)null, anteprima = (string?)null, catalogo = false });
            // Libreria Evviria: stesse figure del gadget cialde-figurine, prima dei caricati del grafico
            return Results.Json(LibreriaSanti.Elenco(db).Concat(caricati).ToList(), Js);
        });
        app.MapPost("/admin/api/santi", async (HttpRequest req) => await CaricaRisorsa(db, req, "santo"));
        // Ids from LibreriaSanti.PrimoId upward answer 403 without touching the database; lower
        // ids are uploaded rows handled by EliminaRisorsa.
        app.MapDelete("/admin/api/santi/{id:long}", (long id) => id >= LibreriaSanti.PrimoId
            ? Results.Json(new { message = "Immagine della libreria: non si elimina dalla galleria" }, Js, statusCode: 403)
            : EliminaRisorsa(db, id));
        app.MapGet("/admin/api/manifest-assets", (string? categoria) =>
        {
            using var c = db.Apri();
            // A missing or empty categoria lists every image resource; otherwise only that
            // category is listed, ordered by category and then name.
            var righe = categoria is { Length: > 0 }
                ? Righe(c, "SELECT id, nome, file, categoria FROM grafica_risorse WHERE tipo = 'immagine' AND categoria = $c ORDER BY categoria, nome", ("$c", categoria))
                : Righe(c, "SELECT id, nome, file, categoria FROM grafica_risorse WHERE tipo = 'immagine' ORDER BY categoria, nome");
            return Results.Json(righe.Select(r => new { id = r["id"], nome = r["nome"], path = "/media/grafica/risorse/" + r["file"], categoria = r["categoria"] }), Js);
        });
        app.MapPost("/admin/api/manifest-assets", async (HttpRequest req) => await CaricaRisorsa(db, req, "immagine"));
        // No PrimoId range check here, unlike the santi delete; the id goes straight to
        // EliminaRisorsa.
        app.MapDelete("/admin/api/manifest-assets/{id:long}", (long id) => EliminaRisorsa(db, id));

        // ---------- ricordino ----------
        app.MapPost("/admin/pratiche/{id}/ricordino", (string id, JsonElement d) => SalvaRicordino(db, id, d));

        // ---------- preghiere per il retro del ricordino (/grafica -> Ricordini) ----------
        app.MapGet("/admin/api/preghiere", (string? categoria) =>
        {
            using var c = db.Apri();
            // Same optional category filter as manifest-assets; the rows are returned as raw
            // column dictionaries.
            var r = categoria is { Length: > 0 }
                ? Righe(c, "SELECT id, categoria, titolo, testo FROM preghiere WHERE categoria = $c ORDER BY titolo", ("$c", categoria))
                : Righe(c, "SELECT id, categoria, titolo, testo FROM preghiere ORDER BY titolo");
            return Results.Json(r, Js);
        });
        app.MapPost("/admin/api/preghiere", (JsonElement d) =>
        {
            // Both fields are trimmed first, so whitespace-only input is rejected with 400.
            var titolo = Testo(d, "titolo")?.Trim();
            var testo = Testo(d, "testo")?.Trim();
            if (string.IsNullOrEmpty(titolo) || string.IsNullOrEmpty(testo))
                return Results.Json(new { message = "Inserisci titolo e testo" }, Js, statusCode: 400);
            using var c = db.Apri();
            // A missing or empty categoria is stored as altro.
            Esegui(c, "INSERT INTO preghiere (categoria, titolo, testo, created_at) VALUES ($c, $t, $x, $u)",
                ("$c", Testo(d, "categoria") is { Length: > 0 } k ? k : "altro"),
                ("$t", titolo), ("$x", testo), ("$u", Adesso()));
            // last_insert_rowid is read on the same connection right after the insert, so it
            // returns this prayer's id.
            return Results.Json(new { success = true, id = (long)Scalare(c, "SELECT last_insert_rowid()")! }, Js);
        });
        app.MapDelete("/admin/api/preghiere/{id:long}", (long id) =>
        {
            using var c = db.Apri();
            // Deleting an unknown id is not an error; success is returned either way.
            Esegui(c, "DELETE FROM preghiere WHERE id = $id", ("$id", id));
            return Results.Json(new { success = true }, Js);
        });

        app.MapGet("/admin/api/ricordino-templates", () =>
        {
            using var c = db.Apri();
            // format defaults to 7x10 when the stored formato is null; both front and back canvas
            // JSON are included, so the editor can apply a template without another request.
            return Results.Json(Righe(c, @"SELECT id, nome, anteprima, formato, dati, dati_retro FROM grafica_modelli
WHERE tipo = 'ricordino' AND eliminato = 0 ORDER BY created_at DESC")
                .Select(r => new { id = r["id"], nome = r["nome"], preview = r["anteprima"], format = r["formato"] ?? "7x10", dati = r["dati"], dati_retro = r["dati_retro"] }), Js);
        });
        app.MapPost("/admin/api/ricordino-templates", (JsonElement d) =>
        {
            var fronte = Testo(d, "canvas_fronte");
            // Only the front canvas is required; canvas_retro and thumbnail may be missing and are
            // stored as null, and a missing format becomes 7x10.
            if (string.IsNullOrEmpty(fronte)) return Results.Json(new { success = false, message = "Template vuoto" }, Js, statusCode: 400);
            using var c = db.Apri();
            var t = Adesso();
            var nome = (Testo(d, "name") ?? "Template").Trim();
            // The name is trimmed and cut to 120 characters, with Template when it ends up empty;
            // each insert gets a new Guid as uuid.
            Esegui(c, @"INSERT INTO grafica_modelli (uuid, tipo, nome, dati, dati_retro, anteprima, formato, eliminato, created_at, updated_at)
VALUES ($uuid, 'ricordino', $n, $d, $r, $a, $f, 0, $t, $t)",
                ("$uuid", Guid.NewGuid().ToString()), ("$n", nome.Length > 0 ? nome[..Math.Min(nome.Length, 120)] : "Template"), ("$d", fronte), ("$r", Testo(d, "canvas_retro")),
                ("$a", Testo(d, "thumbnail")), ("$f", Testo(d, "format") ?? "7x10"), ("$t", t));
            return Results.Json(new { success = true }, Js);
        });
        app.MapDelete("/admin/api/ricordino-templates/{id:long}", (long id) =>
        {
            using var c = db.Apri();
            // Unlike template-elimina, the tipo filter leaves manifesto templates untouched even
            // when their id is passed.
            Esegui(c, "UPDATE grafica_modelli SET eliminato = 1, updated_at = $t WHERE id = $id AND tipo = 'ricordino'", ("$id", id), ("$t", Adesso()));
            return Results.Json(new { success = true }, Js);
        });

        app.MapPost("/admin/api/genera-dedica", async (JsonElement d) =>
        {
            var prompt = Testo(d, "prompt");
            if (string.IsNullOrWhiteSpace(prompt)) return Results.Json(new { message = "Prompt vuoto" }, Js, statusCode: 400);
            // TestoConEsito yields either text or an error message; a failure is reported as
            // success=false with status 200, not as an HTTP error.
            var (testo, errore) = await AiEvviria.TestoConEsito(db, "/testi/dedica", new { prompt });
            return testo is null ? Results.Json(new { success = false, message = errore }, Js)
                                 : Results.Json(new { success = true, text = testo }, Js);
        });
        app.MapPost("/admin/pratiche/{id}/manifesto/genera-frase-familiari", async (string id, HttpRequest req) =>
        {
            string body;
            // The body is read raw instead of bound as JsonElement, so an empty or malformed body
            // yields an empty locale instead of a binding failure.
            using (var rd = new StreamReader(req.Body)) body = await rd.ReadToEndAsync();
            string locale = "";
            try
            {
                using var doc = JsonDocument.Parse(body);
                // A missing fraseLocale leaves the locale empty, and a JSON null becomes empty
                // through the ?? fallback.
                locale = doc.RootElement.TryGetProperty("fraseLocale", out var v) ? v.GetString() ?? "" : "";
            }
            catch (JsonException) { locale = ""; }
            var testo = await AiEvviria.Testo(db, "/testi/frase-familiari", new { fraseFamiliari = locale });
            // When the generated text is null or blank, the phrase sent by the client is echoed
            // back, so a failed generation never clears the field.
            return Results.Json(new { fraseFamiliari = string.IsNullOrWhiteSpace(testo) ? locale : testo }, Js);
        });
    }

    // ============================================================
    static IResult Pagina(WebApplication app, Database db, string? praticaId, string tipo)
    {
        // Reads wwwroot/grafica/{tipo}.html on every request and fills its placeholder markers;
        // without a praticaId the page still renders, with empty case data and no photos.
        var file = Path.Combine(app.Environment.WebRootPath, "grafica", tipo + ".html");
        var html = File.ReadAllText(file);
        var imp = Strumenti.Leggi(db);

        Dictionary<string, object?>? p = null;
        var foto = new List<(bool principale, object dati)>();
        string? principaleUrl = null;
        if (!string.IsNullOrEmpty(praticaId))
        {
            using var c = db.Apri();
            p = Pratiche.Leggi(c, praticaId!);
            // An id that matches no pratica answers 404 before any HTML is produced.
            if (p == null) return Results.NotFound("Pratica non trovata");
            // Non-deleted photos, newest first; the one whose id equals foto_principale sets
            // principaleUrl and gets est=1, while all others get 0.
            foreach (var r in Righe(c, "SELECT id FROM foto WHERE pratica_id = $p AND deleted = 0 ORDER BY created_at DESC", ("$p", praticaId)))
            {
                var principale = (r["id"] as string) == (p["foto_principale"] as string);
                var u = "/media/foto/" + r["id"];
                if (principale) principaleUrl = u;
                foto.Add((principale, new { url = u, est = principale ? 1 : 0, tipo = "foto" }));
            }
        }
        // S returns a field as string or empty, also when p is null; Data parses a field with the
        // invariant culture and returns dd/MM/yyyy, or empty when it cannot be parsed.
        string S(string k) => (p?.GetValueOrDefault(k) as string) ?? "";
        string Data(string k) => DateTime.TryParse(S(k), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("dd/MM/yyyy") : "";

        // anni di vita dalle date di nascita e decesso
        var anni = "";
        // Age in completed years. For example, born 1940-06-15 and died 2020-03-01 gives 80, but
        // 1940-06-15 plus 80 years falls after the death date, so the age is 79. Results outside
        // 0..129 leave anni empty; both dates here are parsed with the current culture.
        if (DateTime.TryParse(S("data_nascita"), out var nasc) && DateTime.TryParse(S("data_decesso"), out var morte))
        {
            var anniVissuti = morte.Year - nasc.Year;
            if (morte < nasc.AddYears(anniVissuti)) anniVissuti--;
            if (anniVissuti >= 0 && anniVissuti < 130) anni = anniVissuti.ToString();
        }
        // Keys are the field names the page script reads: luogo_decesso prefers comune_decesso,
        // cimitero comes from destinazione, and several text fields start empty for the editor to
        // fill. With no pratica, an empty dictionary is serialized.
        var pratica = p != null ? new Dictionary<string, object?>
        {
            ["nome"] = S("nome"), ["cognome"] = S("cognome"),
            ["data_nascita"] = Data("data_nascita"), ["data_decesso"] = Data("data_decesso"),
            ["luogo_nascita"] = S("luogo_nascita"),
            ["luogo_decesso"] = (S("comune_decesso") is { Length: > 0 } cdc ? cdc : S("luogo_decesso")),
            ["chiesa"] = S("chiesa"), ["cimitero"] = S("destinazione"),
            ["partenza"] = S("partenza_luogo"),
            ["data_funerale"] = Data("funerale_data"), ["ora_funerale"] = S("funerale_ora"),
            ["anni"] = anni, ["frase"] = "", ["coniuge"] = S("coniuge"),
            ["figli"] = "", ["fratelli"] = "", ["sorelle"] = "", ["altri"] = "", ["parenti_testo"] = "",
            ["santo_url"] = "", ["necrologio_url"] = "",
            ["data_morte"] = Data("data_decesso"), ["prayer"] = "",
        } : new Dictionary<string, object?>();

        // The logo is inlined as a base64 data URL, with the MIME type chosen from the file
        // extension, so the canvas can draw it without another request; logo_url points at
        // /media/logo instead.
        var logoFile = Strumenti.FileLogo(db, "logo");
        var logoData = logoFile == null ? ""
            : "data:" + (logoFile.EndsWith(".png") ? "image/png" : logoFile.EndsWith(".webp") ? "image/webp" : "image/jpeg") + ";base64," + Convert.ToBase64String(File.ReadAllBytes(logoFile));
        var agenzia = new Dictionary<string, object?>
        {
            ["name"] = imp.GetValueOrDefault("agenzia_nome") ?? "",
            ["telefono"] = "", ["indirizzo"] = "",
            ["logo_url"] = logoFile == null ? "" : "/media/logo",
            ["logo_path"] = logoData, ["logo_base64"] = logoData,     // il JS di Photopea li prova tutti
        };

        // Builds one optgroup per Caratteri entry, in declaration order, to replace
        // __OPZIONI_FONT__.
        var opzioni = new StringBuilder();
        foreach (var (gruppo, caratteriGruppo) in Caratteri)
        {
            opzioni.Append($"\n          <optgroup label=\"— {gruppo} —\">");
            foreach (var ct in caratteriGruppo) opzioni.Append($"<option value=\"{ct}\">{ct}</option>");
            opzioni.Append("</optgroup>");
        }
        // banner della foto principale
        var bloccoFotoPrincipale = principaleUrl == null ? "" :
$@"<div id=""banner-foto-principale"" style=""background:rgba(200,169,110,.12);border-bottom:1px solid rgba(200,169,110,.25);padding:.45rem 1rem;display:flex;align-items:center;gap:.75rem;flex-shrink:0"">
    <img src=""{principaleUrl}"" style=""width:28px;height:38px;object-fit:cover;border-radius:3px;border:1px solid #c8a96e"">
    <div style=""flex:1;font-size:.73rem;color:rgba(255,255,255,.75)"">★ Foto principale disponibile dalla galleria</div>
    <button onclick=""usaFotoGalleria('{principaleUrl}')"" style=""background:#c8a96e;color:#1a1a2e;border:none;border-radius:5px;padding:.3rem .75rem;font-size:.73rem;font-weight:600;cursor:pointer"">Inserisci sul canvas</button>
    <button onclick=""apriGalleriaFoto()"" style=""background:rgba(124,58,237,.15);color:#a78bfa;border:1px solid rgba(124,58,237,.3);border-radius:5px;padding:.3rem .65rem;font-size:.73rem;cursor:pointer"">Galleria completa</button>
  </div>";
        // HTML-encoded because it is inserted into markup; cognome comes before nome.
        var nomeDefunto = p == null ? "" : WebUtility.HtmlEncode((S("cognome") + " " + S("nome")).Trim());
        // A ricordino starts at 7x10; a manifesto uses the manifesto_formato setting when it is
        // non-empty, else a3l. A saved design read below can override either.
        var formato = tipo == "ricordino" ? "7x10" : imp.GetValueOrDefault("manifesto_formato") is { Length: > 0 } fmImpostato ? fmImpostato : "a3l";

        // ultimo disegno salvato per questa pratica
        object? salvato = null;
        if (praticaId != null)
        {
            // stesso filtro di manifesto-load (riga principale, non quelle collegate)
            using var c0 = db.Apri();
            // A non-empty formato on the saved row overrides the default for both types, but only
            // a ricordino with non-empty dati is handed to the page as salvato, together with its
            // back side and the resulting format.
            var s = Riga(c0, "SELECT formato, dati, dati_retro FROM grafica_lavori WHERE pratica_id = $p AND tipo = $t AND parent_id IS NULL ORDER BY id DESC LIMIT 1",
                ("$p", praticaId), ("$t", tipo));
            if (s?["formato"] as string is { Length: > 0 } fm) formato = fm;
            if (tipo == "ricordino" && s?["dati"] as string is { Length: > 0 } jd)
                salvato = new { json = jd, jsonRetro = s["dati_retro"] as string, format = formato };
        }

        // senza foto principale il blocco della pagina (e la sua cornice) non esiste proprio
        if (principaleUrl == null)
        {
            // Removes everything from <!--SE_FOTO--> through the end of <!--FINE_FOTO-->; if
            // either marker is missing or they are out of order, the HTML is left as it is.
            var a = html.IndexOf("<!--SE_FOTO-->", StringComparison.Ordinal);
            var b = html.IndexOf("<!--FINE_FOTO-->", StringComparison.Ordinal);
            if (a >= 0 && b > a) html = html[..a] + html[(b + "<!--FINE_FOTO-->".Length)..];
        }

        // __FORMATO__ is JavaScript-escaped because it sits inside a JS string, and then the
        // matching option is marked selected. The JSON placeholders use Js so keys keep their
        // case. __PRATICA_ID_JS__ becomes a JSON string literal or the bare word null, while
        // __PRATICA_ID__ is URL-escaped. The gallery puts the main photo first, and the stable
        // OrderByDescending keeps the rest newest first.
        html = html.Replace("__FONT_FACE_AGENZIA__", "")
                   .Replace("__OPZIONI_FONT__", opzioni.ToString())
                   .Replace("__FORMATO__", System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(formato))   // sta in una stringa JS
                   .Replace("<option value=\"" + formato + "\">", "<option value=\"" + formato + "\" selected>")
                   .Replace("__NOME_DEFUNTO__", nomeDefunto)
                   .Replace("__BANNER_FOTO__", bloccoFotoPrincipale)
                   .Replace("__FOTO_URL__", principaleUrl ?? "")
                   .Replace("__RICORDINO_SALVATO__", JsonSerializer.Serialize(salvato, Js))
                   .Replace("__DATI_PRATICA__", JsonSerializer.Serialize(pratica, Js))
                   .Replace("__DATI_AGENZIA__", JsonSerializer.Serialize(agenzia, Js))
                   .Replace("__FOTO_GALLERIA__", JsonSerializer.Serialize(
                       foto.OrderByDescending(x => x.principale).Select(x => x.dati).ToList(), Js))
                   .Replace("__FOTO_PRINCIPALE__", JsonSerializer.Serialize(principaleUrl, Js))
                   .Replace("__PRATICA_ID_JS__", praticaId == null ? "null" : JsonSerializer.Serialize(praticaId))
                   .Replace("__PRATICA_ID__", Uri.EscapeDataString(praticaId ?? ""));
        return Results.Content(html, "text/html; charset=utf-8");
    }

    // ============================================================ manifesto
    static string? SalvaAnteprima(Database db, string? dataUrl, string prefisso)
    {
        // Accepts only a data URL that starts with data:image and contains a comma; anything else,
        // including a null or empty value, means no new preview.
        if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith("data:image") || !dataUrl.Contains(",")) return null;
        try
        {
            // Decodes everything after the first comma as base64; invalid base64 raises
            // FormatException, which is caught below so the save goes on without a preview.
            var bytes = Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',') + 1)..]);
            // The extension comes from Foto.Estensione on the bytes, with .jpg when it returns
            // null; the file name is the prefix, an underscore, a yyyyMMddHHmmssfff timestamp and
            // the extension.
            var est = Foto.Estensione(bytes) ?? ".jpg";
            var nome = $"{prefisso}_{DateTime.Now:yyyyMMddHHmmssfff}{est}";
            File.WriteAllBytes(Path.Combine(Cartella(db, "anteprime"), nome), bytes);
            return "/media/grafica/anteprime/" + nome;
        }
        catch (FormatException) { return null; }
    }

    static void TogliFile(Database db, string? url)
    {
        // Reverses the URL scheme used here, mapping /media/grafica/{folder}/{file} to
        // DataDir/grafica/{folder}/{file}. A null or other URL, or one not made of exactly two
        // segments, is ignored, and a missing file is not an error.
        if (url == null || !url.StartsWith("/media/grafica/")) return;
        var pezzi = url["/media/grafica/".Length..].Split('/');
        if (pezzi.Length != 2 || pezzi[1].Contains("..")) return;
        var p = Path.Combine(db.DataDir, "grafica", pezzi[0], pezzi[1]);
        if (File.Exists(p)) File.Delete(p);
    }

    static IResult SalvaManifesto(Database db, string praticaId, JsonElement d)
    {
        using var c = db.Apri();
        // The pratica must exist; otherwise the handler answers 404 and nothing is written.
        if (Pratiche.Leggi(c, praticaId) == null) return Results.Json(new { message = "Pratica non trovata" }, Js, statusCode: 404);

        var json = Testo(d, "canvas_json") ?? "";
        // A missing format is stored as a4p.
        var formato = Testo(d, "format") ?? "a4p";
        // anteprima is null when no valid preview was sent; the COALESCE updates below then keep
        // the stored preview URL.
        var anteprima = SalvaAnteprima(db, Testo(d, "preview"), "manifesto");
        var idManifesto = Numero(d, "manifest_id");
        var parent = Numero(d, "parent_id");
        var titolo = Testo(d, "titolo_collegato");
        var t = Adesso();

        long? id = null;
        var aggiornato = false;
        // There are three paths. An explicit manifest_id belonging to this pratica is updated in
        // place; otherwise, when parent_id is given, a new linked manifesto is inserted; otherwise
        // the latest main manifesto is updated, or created if none exists. A manifest_id that is
        // unknown or belongs to another pratica falls through to the later paths.
        if (idManifesto.HasValue)
        {
            var v = Riga(c, "SELECT anteprima FROM grafica_lavori WHERE id = $id AND pratica_id = $p", ("$id", idManifesto), ("$p", praticaId));
            if (v != null)
            {
                // The old preview file is deleted only when a new one replaces it, because
                // COALESCE keeps the stored URL otherwise.
                if (anteprima != null) TogliFile(db, v["anteprima"] as string);
                Esegui(c, "UPDATE grafica_lavori SET dati = $d, formato = $f, anteprima = COALESCE($a, anteprima), titolo_collegato = COALESCE($t, titolo_collegato), updated_at = $u WHERE id = $id",
                    ("$d", json), ("$f", formato), ("$a", anteprima), ("$t", titolo), ("$u", t), ("$id", idManifesto));
                id = idManifesto;
                aggiornato = true;
            }
        }
        if (!aggiornato)
        {
            if (parent.HasValue)
            {
                // Each save with a parent_id and no matching manifest_id adds a new linked row,
                // with titolo_collegato stored as sent.
                id = Inserisci(c, praticaId, parent, titolo, json, formato, anteprima, t);
            }
            else
            {
                // manifesto principale: si aggiorna quello che c'è già
                var esistente = Riga(c, "SELECT id, anteprima FROM grafica_lavori WHERE pratica_id = $p AND tipo = 'manifesto' AND parent_id IS NULL ORDER BY id DESC LIMIT 1",
                    ("$p", praticaId));
                if (esistente != null)
                {
                    if (anteprima != null) TogliFile(db, esistente["anteprima"] as string);
                    Esegui(c, "UPDATE grafica_lavori SET dati = $d, formato = $f, anteprima = COALESCE($a, anteprima), updated_at = $u WHERE id = $id",
                        ("$d", json), ("$f", formato), ("$a", anteprima), ("$u", t), ("$id", esistente["id"]));
                    // This update of the main manifesto leaves titolo_collegato as it is, unlike
                    // the explicit-id update above.
                    id = (long)esistente["id"]!;
                }
                else
                    id = Inserisci(c, praticaId, null, null, json, formato, anteprima, t);
            }
        }
        // Runs after every write path, passing the entity name manifesto, the saved id as text and
        // the action salva.
        Database.InCoda(c, null, "manifesto", id?.ToString() ?? "", "salva");
        return Results.Json(new { success = true, id }, Js);
    }

    // ============================================================ ricordino
    static IResult SalvaRicordino(Database db, string praticaId, JsonElement d)
    {
        using var c = db.Apri();
        if (Pratiche.Leggi(c, praticaId) == null) return Results.Json(new { message = "Pratica non trovata" }, Js, statusCode: 404);

        var ant = SalvaAnteprima(db, Testo(d, "preview"), "ricordino");
        var antR = SalvaAnteprima(db, Testo(d, "preview_retro"), "ricordino_retro");
        var t = Adesso();
        // Only one ricordino per pratica is kept current: the highest-id ricordino row is
        // overwritten whatever its parent_id, and a new row is inserted only when none exists.
        var esist = Riga(c, "SELECT id, anteprima, anteprima_retro FROM grafica_lavori WHERE pratica_id = $p AND tipo = 'ricordino' ORDER BY id DESC LIMIT 1",
            ("$p", praticaId));
        long id;
        if (esist != null)
        {
            // Front and back previews are handled separately, and each old file is removed only
            // when its replacement was saved.
            if (ant != null) TogliFile(db, esist["anteprima"] as string);
            if (antR != null) TogliFile(db, esist["anteprima_retro"] as string);
            id = (long)esist["id"]!;
            // dati and dati_retro are overwritten even when absent from the request, which makes
            // them null, while the previews keep their old values through COALESCE.
            Esegui(c, @"UPDATE grafica_lavori SET dati = $d, dati_retro = $r, formato = $f, anteprima = COALESCE($a, anteprima),
       anteprima_retro = COALESCE($ar, anteprima_retro), updated_at = $u WHERE id = $id",
                ("$d", Testo(d, "canvas_fronte")), ("$r", Testo(d, "canvas_retro")), ("$f", Testo(d, "format") ?? "7x10"),
                ("$a", ant), ("$ar", antR), ("$u", t), ("$id", id));
        }
        else
        {
            Esegui(c, @"INSERT INTO grafica_lavori (pratica_id, tipo, dati, dati_retro, formato, anteprima, anteprima_retro, created_at, updated_at)
VALUES ($p, 'ricordino', $d, $r, $f, $a, $ar, $u, $u)",
                ("$p", praticaId), ("$d", Testo(d, "canvas_fronte")), ("$r", Testo(d, "canvas_retro")),
                ("$f", Testo(d, "format") ?? "7x10"), ("$a", ant), ("$ar", antR), ("$u", t));
            id = (long)Scalare(c, "SELECT last_insert_rowid()")!;
        }
        Database.InCoda(c, null, "ricordino", id.ToString(), "salva");
        // Unlike SalvaManifesto, the response carries no id.
        return Results.Json(new { success = true }, Js);
    }

    /// <summary>
    /// Inserts a manifesto row, which is a main manifesto when parentId is null, with equal
    /// created_at and updated_at, and returns its rowid read on the same connection.
    /// </summary>
    static long Inserisci(SqliteConnection cn, string praticaId, long? parentId, string? titolo, string json, string formato, string? anteprima, string t)
    {
        Esegui(cn, @"INSERT INTO grafica_lavori (pratica_id, tipo, parent_id, titolo_collegato, dati, formato, anteprima, created_at, updated_at)
VALUES ($p, 'manifesto', $par, $t, $d, $f, $a, $u, $u)",
            ("$p", praticaId), ("$par", parentId), ("$t", titolo), ("$d", json), ("$f", formato), ("$a", anteprima), ("$u", t));
        return (long)Scalare(cn, "SELECT last_insert_rowid()")!;
    }

    // ============================================================ modelli (template)
    static IResult SalvaModello(Database db, string nome, string? dati, string? anteprima, string? formato)
    {
        // Shared by both template-save routes; empty canvas JSON is rejected with 400 before any
        // connection is opened.
        if (string.IsNullOrEmpty(dati)) return Results.Json(new { success = false, message = "Template vuoto" }, Js, statusCode: 400);
        using var c = db.Apri();
        var t = Adesso();
        // The name is trimmed and capped at 120 characters, with Template when blank; formato may
        // be null because no default is applied here.
        Esegui(c, @"INSERT INTO grafica_modelli (uuid, tipo, nome, dati, anteprima, formato, eliminato, created_at, updated_at)
VALUES ($uuid, 'manifesto', $n, $d, $a, $f, 0, $t, $t)",
            ("$uuid", Guid.NewGuid().ToString()), ("$n", nome.Trim().Length > 0 ? nome.Trim()[..Math.Min(nome.Trim().Length, 120)] : "Template"), ("$d", dati), ("$a", anteprima), ("$f", formato), ("$t", t));
        return Results.Json(new { success = true }, Js);
    }

    // ============================================================ risorse per Photopea
    static async Task<IResult> CaricaRisorsa(Database db, HttpRequest req, string tipo)
    {
        // Requires a form request with a file field named image; the same 400 message covers a
        // non-form request and a missing or empty file.
        if (!req.HasFormContentType) return Results.Json(new { message = "Immagine mancante" }, Js, statusCode: 400);
        var form = await req.ReadFormAsync();
        var f = form.Files.GetFile("image");
        if (f == null || f.Length == 0) return Results.Json(new { message = "Immagine mancante" }, Js, statusCode: 400);
        // 20 MB means 20 * 1024 * 1024 = 20,971,520 bytes; the check uses the upload's length
        // before the file is copied into memory.
        if (f.Length > 20 * 1024 * 1024) return Results.Json(new { message = "Immagine troppo grande (massimo 20 MB)" }, Js, statusCode: 400);
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);
        var bytes = ms.ToArray();
        // The type is decided from the bytes by Foto.Estensione, not from the uploaded name; a
        // null result refuses the upload.
        var ext = Foto.Estensione(bytes);
        if (ext == null) return Results.Json(new { message = "Il file non è un'immagine PNG, JPG o WEBP" }, Js, statusCode: 400);

        // A blank name falls back to Santo or Immagine; santo resources never get a category, and
        // other images default to altro.
        var nome = form["name"].ToString() is { Length: > 0 } n0 ? n0.Trim() : tipo == "santo" ? "Santo" : "Immagine";
        string? categoria = tipo == "santo" ? null : (form["categoria"].ToString() is { Length: > 0 } c0 ? c0.Trim() : "altro");
        var nomeFile = $"{tipo}_{DateTime.Now:yyyyMMddHHmmssfff}{ext}";
        // The file is written before the row is inserted; its name is the tipo, a millisecond
        // timestamp and the detected extension.
        await File.WriteAllBytesAsync(Path.Combine(Cartella(db, "risorse"), nomeFile), bytes);
        using var c = db.Apri();
        Esegui(c, "INSERT INTO grafica_risorse (tipo, nome, categoria, file, created_at) VALUES ($t, $n, $c, $f, $u)",
            ("$t", tipo), ("$n", nome), ("$c", categoria), ("$f", nomeFile), ("$u", Adesso()));
        var id = (long)Scalare(c, "SELECT last_insert_rowid()")!;
        var url = "/media/grafica/risorse/" + nomeFile;
        // Image uploads return their categoria as well; santi omit it.
        return tipo == "santo"
            ? Results.Json(new { success = true, id, url, nome }, Js)
            : Results.Json(new { success = true, id, url, nome, categoria }, Js);
    }

    static IResult EliminaRisorsa(Database db, long id)
    {
        using var c = db.Apri();
        var r = Riga(c, "SELECT file FROM grafica_risorse WHERE id = $id", ("$id", id));
        // The file is removed only if the row exists; the DELETE then runs anyway, and the call
        // reports success in every case.
        if (r != null) TogliFile(db, "/media/grafica/risorse/" + r["file"]);
        Esegui(c, "DELETE FROM grafica_risorse WHERE id = $id", ("$id", id));
        return Results.Json(new { success = true }, Js);
    }

    // ============================================================ utility
    static string DataIt(string? iso) => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : "";
    /// <summary>
    /// Returns a string property as it is, null for a JSON null, and the raw JSON text for any
    /// other kind, so a canvas_json sent as an object arrives as its serialized text; a missing key
    /// or a non-object d gives null.
    /// </summary>
    static string? Testo(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
        ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText()) : null;
    /// <summary>
    /// Accepts a JSON number or a numeric string, so 42 and "42" both give 42; other kinds and
    /// unparsable strings give null. A number with a fraction or outside the long range makes
    /// GetInt64 throw.
    /// </summary>
    static long? Numero(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
        ? v.ValueKind == JsonValueKind.Number ? v.GetInt64() : v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var n) ? n : null : null;

    /// <summary>
    /// Binds each (name, value) pair; null becomes DBNull.Value so it is sent as SQL NULL.
    /// </summary>
    static SqliteCommand Comando(SqliteConnection c, string sql, (string, object?)[] par)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nome, val) in par) cmd.Parameters.AddWithValue(nome, val ?? DBNull.Value);
        return cmd;
    }
    static void Esegui(SqliteConnection c, string sql, params (string, object?)[] par) { using var x = Comando(c, sql, par); x.ExecuteNonQuery(); }
    static object? Scalare(SqliteConnection c, string sql, params (string, object?)[] par) { using var x = Comando(c, sql, par); return x.ExecuteScalar(); }
    /// <summary>
    /// Reads every row into a dictionary keyed by column name, aliases included, with SQL NULL
    /// mapped to null; the reader is disposed before returning, so callers can run further commands
    /// on the same connection.
    /// </summary>
    static List<Dictionary<string, object?>> Righe(SqliteConnection c, string sql, params (string, object?)[] par)
    {
        using var cmd = Comando(c, sql, par);
        using var rd = cmd.ExecuteReader();
        var lista = new List<Dictionary<string, object?>>();
        while (rd.Read())
        {
            var riga = new Dictionary<string, object?>();
            for (var i = 0; i < rd.FieldCount; i++) riga[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            lista.Add(riga);
        }
        return lista;
    }
    /// <summary>
    /// Returns the first row or null; it reads the whole result, and the queries that use it select
    /// by id or with LIMIT 1.
    /// </summary>
    static Dictionary<string, object?>? Riga(SqliteConnection c, string sql, params (string, object?)[] par) =>
        Righe(c, sql, par).FirstOrDefault();

    /// <summary>
    /// Font families offered in the editor, grouped under optgroup labels; each name serves as both
    /// the option value and its visible text.
    /// </summary>
    static readonly (string, string[])[] Caratteri =
    {
        ("Eleganti Serif", new[] { "Cinzel", "Cormorant Garamond", "EB Garamond", "GFS Didot", "Playfair Display", "Spectral" }),
        ("Classici e Formali", new[] { "Crimson Text", "Goudy Bookletter 1911", "Libre Baskerville", "Lora", "Merriweather", "Philosopher", "UnifrakturMaguntia" }),
        ("Calligrafici e Corsivi", new[] { "Dancing Script", "Pinyon Script" }),
        ("Moderni e Sans", new[] { "DM Sans" }),
    };
}
