/*
 * Runs a condolence book over HTTP. Tablets paired as "libro" screens read the deceased's details,
 * the existing messages and the preset phrases, and can post new entries or sign an unsigned one
 * with a PNG. Requests from the loopback address skip the pairing check and can preview any
 * pratica by id. Entries live in the firme table and are soft-deleted through the deleted flag.
 * Each write runs in a transaction that also records the change with Database.InCoda before
 * committing, and Registra must be called at startup to map the routes.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

public static class LibroFirme
{
    // Dimensione massima della firma (PNG come data URL)
    private const int MaxFirma = 600_000;

    /// <summary>
    /// The tablet POST passes a null path id, so Nuova requires a paired tablet and reads
    /// pratica_id from the body. The /api/pratiche POST supplies the id from the path and tags the
    /// entry as "agenzia".
    /// </summary>
    public static void Registra(WebApplication app, Database db)
    {
        // Anteprima: stesso "libro" che vede il tablet, per pratica.
        app.MapGet("/api/libro/dati", (HttpContext ctx, string? pratica) => Dati(db, ctx, pratica));

        // Sul lato del tablet
        app.MapPost("/api/libro/firme", (HttpContext ctx, System.Text.Json.JsonElement corpo) =>
            Nuova(db, ctx, null, corpo, "tablet"));
        app.MapPost("/api/libro/firme/{id}/firma", (HttpContext ctx, string id, System.Text.Json.JsonElement corpo) =>
            Firma(db, ctx, id, corpo));

        // Per il programma
        app.MapGet("/api/pratiche/{id}/firme", (string id) => Results.Ok(Elenco(db, id)));
        app.MapPost("/api/pratiche/{id}/firme", (HttpContext ctx, string id, System.Text.Json.JsonElement corpo) =>
            Nuova(db, ctx, id, corpo, "agenzia"));
        app.MapDelete("/api/firme/{id}", (string id) => Elimina(db, id));

        // Frasi preimpostate del libro firme (tutto lo studio)
        app.MapGet("/api/frasi", () => Results.Ok(Frasi(db)));
        app.MapPut("/api/frasi", (List<string> frasi) => SalvaFrasi(db, frasi));
    }

    /// <summary>
    /// Returns the trimmed string property k, or null when the body is not an object, or the
    /// property is missing, not a string or only whitespace. For example {"nome":"  Ada "} gives
    /// "Ada", and {"nome":5} gives null.
    /// </summary>
    private static string? Campo(System.Text.Json.JsonElement corpo, string k) =>
        corpo.ValueKind == System.Text.Json.JsonValueKind.Object
        && corpo.TryGetProperty(k, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String
        && !string.IsNullOrWhiteSpace(p.GetString()) ? p.GetString()!.Trim() : null;

    // Dal computer dello studio (localhost): niente controllo del tablet
    private static bool DalProgramma(HttpContext ctx)
    {
        // A null RemoteIpAddress counts as not local.
        var ip = ctx.Connection.RemoteIpAddress;
        return ip is not null && System.Net.IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Only "libro" screens bound to a room can resolve a pratica. The result is null for any other
    /// screen, for a deleted room, or for a room whose pratica_id is NULL.
    /// </summary>
    private static string? PraticaDelTablet(SqliteConnection c, Schermi.Schermo s)
    {
        if (s.tipo != "libro" || s.sala_id is null) return null;
        // Must run before the SELECT below so that the pratica_id read reflects whatever this call
        // changes in sale.
        Sale.LiberaFinite(c); // le sale finite non contano
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT pratica_id FROM sale WHERE id = $id AND deleted = 0";
        cmd.Parameters.AddWithValue("$id", s.sala_id);
        return cmd.ExecuteScalar() as string;
    }

    // Le frasi preimpostate del libro firme: per lo studio, vale ovunque
    public static List<string> Frasi(Database db)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        // Sorting by ordine with id as tiebreaker returns the phrases in the 1-based order written
        // by SalvaFrasi.
        cmd.CommandText = "SELECT testo FROM frasi_libro ORDER BY ordine, id";
        var f = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) f.Add(r.GetString(0));
        return f;
    }

    private static IResult SalvaFrasi(Database db, List<string> frasi)
    {
        // Null and blank entries are dropped, duplicates keep their first occurrence, and at most
        // 50 survive. For example [" Ciao ", "", "Ciao", null] becomes ["Ciao"]. The 255-character
        // check then runs on this cleaned list.
        var pulite = frasi.Select(f => f?.Trim() ?? "").Where(f => f.Length > 0).Distinct().Take(50).ToList();
        if (pulite.Any(f => f.Length > 255))
            return Results.BadRequest(Pratiche.Errore("Ogni frase al massimo 255 caratteri"));
        using var c = db.Apri();
        // Delete-all and reinsert share one transaction. If any insert throws, the uncommitted
        // transaction is disposed and the old list stays.
        using var t = c.BeginTransaction();
        using (var del = c.CreateCommand())
        {
            del.Transaction = t;
            del.CommandText = "DELETE FROM frasi_libro";
            del.ExecuteNonQuery();
        }
        for (int i = 0; i < pulite.Count; i++)
        {
            using var ins = c.CreateCommand();
            ins.Transaction = t;
            ins.CommandText = "INSERT INTO frasi_libro (testo, ordine) VALUES ($t, $o)";
            ins.Parameters.AddWithValue("$t", pulite[i]);
            // ordine is 1-based and follows the position in the cleaned list.
            ins.Parameters.AddWithValue("$o", i + 1);
            ins.ExecuteNonQuery();
        }
        // The change record is queued inside the same transaction, so it commits together with the
        // new phrases.
        Database.InCoda(c, t, "frasi", "tutte", "salva");
        t.Commit();
        return Results.Ok(pulite);
    }

    public static List<Dictionary<string, object?>> Elenco(Database db, string praticaId)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        // Soft-deleted rows are excluded, and ordering by created_at puts the oldest entry first.
        cmd.CommandText = """
            SELECT id, nome, messaggio, firma, origine, firmata_at, created_at FROM firme
            WHERE pratica_id = $p AND deleted = 0 ORDER BY created_at
            """;
        cmd.Parameters.AddWithValue("$p", praticaId);
        var righe = new List<Dictionary<string, object?>>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var x = new Dictionary<string, object?>();
            // Each row becomes a dictionary keyed by column name, with NULL columns as null, so
            // the JSON mirrors the SELECT list. firma carries the full data URL.
            for (int i = 0; i < r.FieldCount; i++)
                x[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            righe.Add(x);
        }
        return righe;
    }

    /// <summary>
    /// Uses the caller's open connection instead of opening one, and counts only non-deleted
    /// entries. SQLite returns COUNT(*) as a 64-bit integer, which the cast relies on.
    /// </summary>
    public static long Conta(SqliteConnection c, string praticaId)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM firme WHERE pratica_id = $p AND deleted = 0";
        cmd.Parameters.AddWithValue("$p", praticaId);
        return (long)cmd.ExecuteScalar()!;
    }

    // ---- Sul lato del tablet

    // Dal computer dello studio (mentre si configura) la pratica viene chiesta
    // nell'indirizzo, senza passare dall'abbinamento del tablet
    private static IResult Dati(Database db, HttpContext ctx, string? praticaAnteprima)
    {
        using var c = db.Apri();
        string? praticaId;
        string? sala = null;
        // A local request with a pratica query value previews that record directly and leaves sala
        // null. A local request without it falls through to the pairing path.
        if (DalProgramma(ctx) && !string.IsNullOrEmpty(praticaAnteprima)) praticaId = praticaAnteprima;
        else
        {
            var s = Schermi.SchermoDaRichiesta(db, ctx);
            // An unpaired screen, or one of another type, gets 401 and no data.
            if (s is null || s.tipo != "libro")
                return Results.Json(Pratiche.Errore("Tablet non abbinato"), statusCode: 401);
            praticaId = PraticaDelTablet(c, s);
            using var cc = c.CreateCommand();
            cc.CommandText = "SELECT nome FROM sale WHERE id = $id";
            cc.Parameters.AddWithValue("$id", s.sala_id ?? "");
            sala = cc.ExecuteScalar() as string;
        }
        var studio = Strumenti.Leggi(db);
        object? pratica = null;
        var messaggi = new List<Dictionary<string, object?>>();
        // When no pratica resolves, or it no longer exists, the response still carries the studio
        // name, phrases and style, with pratica null and an empty messaggi list.
        if (praticaId is not null)
        {
            var d = Pratiche.Leggi(c, praticaId);
            if (d is not null)
            {
                pratica = new
                {
                    id = d["id"],
                    nome = d["nome"],
                    cognome = d["cognome"],
                    foto = d["foto_principale"] is string f ? "/media/foto/" + f : null,
                    funerale = d["funerale_data"]
                };
                // Elenco opens its own connection through db instead of reusing c.
                messaggi = Elenco(db, praticaId);
            }
        }
        return Results.Ok(new
        {
            agenzia = studio.GetValueOrDefault("agenzia_nome"),
            sala,
            pratica,
            messaggi,
            frasi = Frasi(db),
            stile = Strumenti.StileSchermi(db) // per tutti gli schermi
        });
    }

    // La firma arriva come immagine PNG (data URL) dal tablet
    private static string? ControllaFirma(string? firma)
    {
        if (firma is null) return null;
        // Only PNG data URLs pass, and the prefix comparison is case-sensitive. A null signature
        // returns no error here, so each caller decides whether a signature is required.
        if (!firma.StartsWith("data:image/png;base64,", StringComparison.Ordinal)) return "Firma non valida";
        return firma.Length > MaxFirma ? "Firma troppo grande" : null;
    }

    // origine "tablet" (deve esserci la firma) o "agenzia" (messaggio dell'operatore)
    private static IResult Nuova(Database db, HttpContext ctx, string? praticaDalPercorso, System.Text.Json.JsonElement corpo, string origine)
    {
        // The path id takes precedence over any pratica_id in the body.
        var pratica = praticaDalPercorso ?? Campo(corpo, "pratica_id");
        var nome = Campo(corpo, "nome");
        var messaggio = Campo(corpo, "messaggio");
        var firma = Campo(corpo, "firma");
        var clientUuid = Campo(corpo, "client_uuid");
        // Dal tablet serve un tablet abbinato; dal programma (localhost) no
        if (praticaDalPercorso is null && !DalProgramma(ctx))
        {
            var s = Schermi.SchermoDaRichiesta(db, ctx);
            if (s is null || s.tipo != "libro")
                return Results.Json(Pratiche.Errore("Tablet non abbinato"), statusCode: 401);
        }

        // Errors are collected per field so that all of them come back in a single 400 response.
        var err = new Dictionary<string, string>();
        if (nome is null) err["nome"] = "Scrivi nome e cognome";
        else if (nome.Length > 150) err["nome"] = "Nome troppo lungo";
        if (messaggio is not null && messaggio.Length > 1000) err["messaggio"] = "Messaggio troppo lungo (massimo 1000 caratteri)";
        var e = ControllaFirma(firma);
        if (e is not null) err["firma"] = e;
        // Tablet entries must carry a signature. Agenzia entries may omit it and are then stored
        // with firma and firmata_at NULL.
        if (origine == "tablet" && firma is null) err["firma"] = "Per favore firma prima di inviare";
        // An overlong client_uuid is discarded rather than rejected, so the entry is saved without
        // deduplication.
        if (clientUuid is not null && clientUuid.Length > 64) clientUuid = null;
        if (err.Count > 0) return Results.BadRequest(Pratiche.Errore("Controlla i campi", err));

        using var c = db.Apri();
        // A pratica missing from both the path and the body, or an unknown one, yields 404 before
        // anything is written.
        if (pratica is null || Pratiche.Leggi(c, pratica) is null)
            return Results.NotFound(Pratiche.Errore("Defunto non trovato"));

        // Se il client_uuid è già stato registrato la richiesta è una ripetizione:
        // restituisco l'id esistente senza duplicare il record.
        if (clientUuid is not null)
        {
            // Matches on client_uuid alone, whatever the pratica or deleted flag. A repeated uuid
            // therefore returns the earlier id with 200 and deduped true, and inserts nothing.
            using var cU = c.CreateCommand();
            cU.CommandText = "SELECT id FROM firme WHERE client_uuid = $u";
            cU.Parameters.AddWithValue("$u", clientUuid);
            var existing = cU.ExecuteScalar() as string;
            if (existing is not null)
                return Results.Ok(new { id = existing, deduped = true });
        }

        var id = Guid.NewGuid().ToString();
        var ora = Database.Adesso();
        using var t = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = t;
            cmd.CommandText = """
                INSERT INTO firme (id, pratica_id, nome, messaggio, firma, origine, client_uuid, firmata_at, created_at, updated_at)
                VALUES ($id, $p, $n, $m, $f, $o, $u, $fa, $t, $t)
                """;
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$p", pratica);
            cmd.Parameters.AddWithValue("$n", nome);
            cmd.Parameters.AddWithValue("$m", (object?)messaggio ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$f", (object?)firma ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$o", origine);
            cmd.Parameters.AddWithValue("$u", (object?)clientUuid ?? DBNull.Value);
            // firmata_at is filled only when the entry arrives with a signature. created_at and
            // updated_at share the same timestamp.
            cmd.Parameters.AddWithValue("$fa", firma is null ? DBNull.Value : ora);
            cmd.Parameters.AddWithValue("$t", ora);
            cmd.ExecuteNonQuery();
        }
        Database.InCoda(c, t, "firma", id, "crea");
        t.Commit();
        // Responds 201 with the new id and its /api/firme location.
        return Results.Created("/api/firme/" + id, new { id });
    }

    // Dal tablet: la persona firma il proprio messaggio, solo se non e' gia' firmato
    private static IResult Firma(Database db, HttpContext ctx, string id, System.Text.Json.JsonElement corpo)
    {
        if (!DalProgramma(ctx))
        {
            var s = Schermi.SchermoDaRichiesta(db, ctx);
            if (s is null || s.tipo != "libro") return Results.Json(Pratiche.Errore("Tablet non abbinato"), statusCode: 401);
        }
        var firma = Campo(corpo, "firma");
        // A signature is mandatory here, unlike in Nuova, where a null result from ControllaFirma
        // is accepted.
        if (firma is null) return Results.BadRequest(Pratiche.Errore("Manca la firma"));
        var e = ControllaFirma(firma);
        if (e is not null) return Results.BadRequest(Pratiche.Errore(e));

        using var c = db.Apri();
        using var t = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = t;
            // The firma IS NULL condition makes signing one-shot. A second attempt, an unknown id
            // or a deleted entry changes zero rows and gets 404.
            cmd.CommandText = "UPDATE firme SET firma = $f, firmata_at = $t, updated_at = $t WHERE id = $id AND deleted = 0 AND firma IS NULL";
            cmd.Parameters.AddWithValue("$f", firma);
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", id);
            // Returning here disposes the transaction uncommitted, so no change is queued.
            if (cmd.ExecuteNonQuery() == 0)
                return Results.NotFound(Pratiche.Errore("Messaggio non trovato o già firmato"));
        }
        Database.InCoda(c, t, "firma", id, "aggiorna");
        t.Commit();
        return Results.NoContent();
    }

    private static IResult Elimina(Database db, string id)
    {
        using var c = db.Apri();
        using var t = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = t;
            // The row stays in the table, but Elenco and Conta stop returning it. Deleting the
            // same id again gives 404.
            cmd.CommandText = "UPDATE firme SET deleted = 1, updated_at = $t WHERE id = $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() == 0) return Results.NotFound(Pratiche.Errore("Firma non trovata"));
        }
        // The deletion is queued as "elimina" in the same transaction as the update.
        Database.InCoda(c, t, "firma", id, "elimina");
        t.Commit();
        return Results.NoContent();
    }
}
