/*
 * Maps HTTP endpoints for rows of the `sale` table and for the entrance slide images, all backed
 * by SQLite connections from `db.Apri`. A `sala` row is occupied when its `pratica_id` is set.
 * `LiberaFinite` runs before listing and before assigning, so a sala whose ceremony has ended, or
 * whose pratica is gone or no longer 'aperta', is cleared first. Write paths change rows and call
 * `Database.InCoda` inside one transaction, then re-read through `Elenco` for the response.
 * Deletes set a `deleted` flag instead of removing rows. A slide is a file under `DataDir/slide`
 * plus a `sale_immagini` row naming that file, and it is served back by id.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

public static class Sale
{
    /// <summary>
    /// Each handler captures `db` in its closure. POST `/api/sale` creates (id null) and PUT
    /// updates the same way through `Salva`. The slide upload reads the raw form from
    /// `HttpRequest`, and antiforgery token checks are switched off for that route.
    /// </summary>
    public static void Registra(WebApplication app, Database db)
    {
        app.MapGet("/api/sale", () => Results.Ok(Elenco(db)));
        app.MapPost("/api/sale", (JsonElement corpo) => Salva(db, null, corpo));
        app.MapPut("/api/sale/{id}", (string id, JsonElement corpo) => Salva(db, id, corpo));
        app.MapDelete("/api/sale/{id}", (string id) => Elimina(db, id));
        app.MapPost("/api/sale/{id}/assegna", (string id, JsonElement corpo) => Assegna(db, id, corpo));
        app.MapPost("/api/sale/{id}/libera", (string id) => Libera(db, id));

        app.MapGet("/api/slide", () => Results.Ok(ElencoSlide(db)));
        app.MapPost("/api/slide", (HttpRequest req) => CaricaSlide(db, req)).DisableAntiforgery();
        app.MapDelete("/api/slide/{id}", (string id) => EliminaSlide(db, id));
        app.MapGet("/media/slide/{id}", (string id) => ServiSlide(db, id));
    }

    /// <summary>
    /// Keys are the stored codes and values the labels shown to users. Lookups use the default
    /// ordinal, case-sensitive comparer.
    /// </summary>
    public static readonly Dictionary<string, string> EtichettePartenza = new()
    {
        ["casa_funeraria"] = "Casa funeraria",
        ["abitazione"] = "Casa del defunto",
        ["ospedale"] = "Ospedale",
        ["chiesa"] = "Chiesa",
    };

    // la cerimonia vale fino a mezz'ora dopo il funerale; senza un orario, fino a fine giornata
    public static bool CerimoniaFinita(string data, string ora, DateTime adessoLocale)
    {
        // A missing or unparseable date returns false, so the sala counts as still in use and is
        // never auto-released.
        if (!DateTime.TryParseExact(data, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var giorno)) return false;
        // With `ora` "10:00", the ceremony counts as finished only once `adessoLocale` is strictly
        // after 10:30 on that day.
        if (TimeOnly.TryParseExact(ora, "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var o))
            return adessoLocale > giorno.Add(o.ToTimeSpan()).AddMinutes(30);
        // `giorno` is midnight, so without a valid time the cutoff is midnight at the start of the
        // next day.
        return adessoLocale > giorno.AddDays(1);
    }

    // sgancia dalle sale le pratiche concluse o cancellate: la sala torna libera da sola
    public static void LiberaFinite(SqliteConnection c)
    {
        // Both queries below can report the same sala, which is why the ids are passed through
        // `Distinct` before updating.
        var daLiberare = new List<string>();
        using (var cmd = c.CreateCommand())
        {
            // The inner join limits this pass to salas whose pratica row exists. A null date goes
            // through `CerimoniaFinita` as null and yields false.
            cmd.CommandText = """
                SELECT s.id, p.funerale_data, p.funerale_ora FROM sale s
                JOIN pratiche p ON p.id = s.pratica_id
                WHERE s.deleted = 0 AND s.pratica_id IS NOT NULL
                """;
            // Each reader is disposed at the end of its block, before any update transaction is
            // opened on the same connection.
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (CerimoniaFinita(r.IsDBNull(1) ? null : r.GetString(1),
                                    r.IsDBNull(2) ? null : r.GetString(2), DateTime.Now))
                    daLiberare.Add(r.GetString(0));
        }
        using (var cmd = c.CreateCommand())
        {
            // The LEFT JOIN also catches a `pratica_id` that points to no row (`p.id IS NULL`), as
            // well as deleted pratiche and ones whose `stato` is not 'aperta'.
            cmd.CommandText = """
                SELECT s.id FROM sale s LEFT JOIN pratiche p ON p.id = s.pratica_id
                WHERE s.deleted = 0 AND s.pratica_id IS NOT NULL AND (p.id IS NULL OR p.deleted = 1 OR p.stato != 'aperta')
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read()) daLiberare.Add(r.GetString(0));
        }
        foreach (var salaId in daLiberare.Distinct())
        {
            // Each sala gets its own transaction, so its update and its queue entry commit
            // together.
            using var tx = c.BeginTransaction();
            ImpostaPratica(c, tx, salaId, null);
            tx.Commit();
        }
    }

    // cambia la pratica di una sala senza uscire dalla transazione
    private static void ImpostaPratica(SqliteConnection c, SqliteTransaction tx, string salaId, string? praticaId)
    {
        using var cmd = c.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
        // unless the command is enlisted in it.
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE sale SET pratica_id = $p, updated_at = $t WHERE id = $id";
        // A null `praticaId` writes SQL NULL, which `Elenco` then reports as `occupata` false.
        cmd.Parameters.AddWithValue("$p", (object?)praticaId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", Database.Adesso());
        cmd.Parameters.AddWithValue("$id", salaId);
        cmd.ExecuteNonQuery();
        // The queue entry shares the transaction, so it is discarded if the caller never commits.
        Database.InCoda(c, tx, "sala", salaId, "aggiorna");
    }

    public static List<Dictionary<string, object?>> Elenco(Database db)
    {
        using var c = db.Apri();
        // Listing has a side effect: finished or orphaned assignments are written back as free
        // before the rows are read.
        LiberaFinite(c);
        using var cmd = c.CreateCommand();
        // The column aliases (`def_nome`, `def_cognome`) become the dictionary keys that clients
        // see.
        cmd.CommandText = """
            SELECT s.id, s.nome, s.numero, s.piano, s.capienza, s.attiva, s.ordine, s.note, s.pratica_id,
                   p.nome AS def_nome, p.cognome AS def_cognome, p.funerale_data, p.funerale_ora, p.orari_visita, p.foto_principale
            FROM sale s LEFT JOIN pratiche p ON p.id = s.pratica_id
            WHERE s.deleted = 0 ORDER BY s.ordine, s.nome
            """;
        var lista = new List<Dictionary<string, object?>>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var riga = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++)
                riga[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            // For example, a `foto_principale` of "abc.jpg" gives `foto_url`
            // "/media/foto/abc.jpg". A non-string value gives null.
            riga["foto_url"] = riga["foto_principale"] is string f ? "/media/foto/" + f : null;
            riga["occupata"] = riga["pratica_id"] != null;
            lista.Add(riga);
        }
        return lista;
    }

    private static IResult Salva(Database db, string? id, JsonElement corpo)
    {
        // String values are trimmed and numbers come back as raw text, so `40` and `"40"` both
        // read as "40". A missing key, a non-object body or any other JSON kind gives null.
        string? LeggiS(string k)
            => corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty(k, out var v)
                ? v.ValueKind switch { JsonValueKind.String => v.GetString()?.Trim(), JsonValueKind.Number => v.GetRawText(), _ => null }
                : null;

        var nome = LeggiS("nome");
        var errori = new Dictionary<string, string>();
        // A name is required only on create. On update a blank or absent name keeps the stored one
        // through `COALESCE` in the UPDATE.
        if (id == null && string.IsNullOrWhiteSpace(nome)) errori["nome"] = "Scrivi il nome della sala";
        if (nome != null && nome.Length > 100) errori["nome"] = "Nome troppo lungo";
        int? capienza = null;
        var capStr = LeggiS("capienza");
        if (!string.IsNullOrWhiteSpace(capStr))
        {
            // "40" is accepted. "0", "10000" and "4.5" all fail, because the raw number text "4.5"
            // does not parse as an int.
            if (int.TryParse(capStr, out var cap) && cap > 0 && cap < 10000) capienza = cap;
            else errori["capienza"] = "Numero di posti non valido";
        }
        // Validation errors return before any connection is opened.
        if (errori.Count > 0) return Results.BadRequest(Pratiche.Errore("Controlla i campi segnati", errori));

        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        var ora = Database.Adesso();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        if (id == null)
        {
            id = Guid.NewGuid().ToString();
            // `ordine` is one more than the highest value in the whole table, deleted rows
            // included. An empty table starts at 1.
            cmd.CommandText = """
                INSERT INTO sale (id, nome, numero, piano, capienza, note, ordine, created_at, updated_at)
                VALUES ($id, $nome, $numero, $piano, $cap, $note, (SELECT COALESCE(MAX(ordine), 0) + 1 FROM sale), $t, $t)
                """;
        }
        else
        {
            // Unlike `nome`, the fields `numero`, `piano`, `capienza` and `note` are overwritten.
            // A PUT carrying only `{"nome":"X"}` sets them all to NULL.
            cmd.CommandText = """
                UPDATE sale SET nome = COALESCE($nome, nome), numero = $numero, piano = $piano, capienza = $cap, note = $note, updated_at = $t
                WHERE id = $id AND deleted = 0
                """;
        }
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$nome", string.IsNullOrWhiteSpace(nome) ? DBNull.Value : nome);
        cmd.Parameters.AddWithValue("$numero", (object?)NullSeVuoto(LeggiS("numero")) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$piano", (object?)NullSeVuoto(LeggiS("piano")) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cap", (object?)capienza ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$note", (object?)NullSeVuoto(LeggiS("note")) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", ora);
        // Zero rows can only come from the update path, meaning an unknown or deleted id.
        // Returning before `Commit` lets the disposed transaction roll back.
        if (cmd.ExecuteNonQuery() == 0) return Results.NotFound(Pratiche.Errore("Sala non trovata"));
        Database.InCoda(c, tx, "sala", id, "salva");
        tx.Commit();
        // `Elenco` opens a fresh connection after the commit and runs `LiberaFinite` again, then
        // the saved row is picked out by id.
        return Results.Ok(Elenco(db).First(s => (string)s["id"]! == id));
    }

    private static string? NullSeVuoto(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static IResult Elimina(Database db, string id)
    {
        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The soft delete also clears `pratica_id`, so the deleted sala no longer holds a
            // pratica.
            cmd.CommandText = "UPDATE sale SET deleted = 1, pratica_id = NULL, updated_at = $t WHERE id = $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() == 0) return Results.NotFound(Pratiche.Errore("Sala non trovata"));
        }
        Database.InCoda(c, tx, "sala", id, "elimina");
        tx.Commit();
        return Results.NoContent();
    }

    private static IResult Assegna(Database db, string salaId, JsonElement corpo)
    {
        // `GetString` returns null for a JSON null but throws for numbers, objects and other
        // non-string kinds.
        var praticaId = corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty("pratica_id", out var v)
            ? v.GetString() : null;
        using var c = db.Apri();
        // Releasing first means a sala still held by an ended ceremony can be reassigned in this
        // same call.
        LiberaFinite(c);
        if (string.IsNullOrEmpty(praticaId))
            return Results.BadRequest(Pratiche.Errore("Scegli il defunto da mettere in sala"));
        var pratica = Pratiche.Leggi(c, praticaId);
        if (pratica == null) return Results.NotFound(Pratiche.Errore("Pratica non trovata"));
        if (pratica["stato"] as string != "aperta")
            return Results.BadRequest(Pratiche.Errore("La pratica è conclusa: riaprila per metterla in sala"));
        // A pratica whose ceremony has already passed is refused here. Otherwise the next
        // `LiberaFinite` would release it at once.
        if (CerimoniaFinita(pratica["funerale_data"] as string, pratica["funerale_ora"] as string, DateTime.Now))
            return Results.BadRequest(Pratiche.Errore("Il funerale di questa pratica è già passato: correggi data e ora del funerale"));

        using var tx = c.BeginTransaction();   // il controllo della sala libera sta nella stessa transazione
        // se stiamo "mettendolo" in una sala, togliamolo da quelle eventualmente già occupate
        string? occupante;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT pratica_id FROM sale WHERE id = $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$id", salaId);
            var es = cmd.ExecuteScalar();
            // `ExecuteScalar` returns null only when no row matched. A free sala yields `DBNull`,
            // which `as string` turns into null at the next step.
            if (es == null) return Results.NotFound(Pratiche.Errore("Sala non trovata"));
            occupante = es as string;
        }
        // Assigning the same pratica to the sala it already occupies is allowed and simply
        // rewrites it.
        if (occupante != null && occupante != praticaId)
            return Results.Conflict(Pratiche.Errore("La sala è occupata: liberala prima di mettere un altro defunto"));

        // This path keeps a pratica in only one sala: every other non-deleted sala holding it is
        // cleared inside the same transaction before the new assignment.
        var vecchie = new List<string>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT id FROM sale WHERE pratica_id = $p AND id != $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$p", praticaId);
            cmd.Parameters.AddWithValue("$id", salaId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) vecchie.Add(r.GetString(0));
        }
        foreach (var vecchia in vecchie)
            ImpostaPratica(c, tx, vecchia, null);
        ImpostaPratica(c, tx, salaId, praticaId);
        tx.Commit();
        return Results.Ok(Elenco(db));
    }

    private static IResult Libera(Database db, string salaId)
    {
        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        // `Libera` does not check that `salaId` exists. It returns the full list whether or not a
        // row was updated.
        ImpostaPratica(c, tx, salaId, null);
        tx.Commit();
        return Results.Ok(Elenco(db));
    }

    // per il dispositivo del funerale: la sala attiva di una pratica, se c'è
    public static (string id, string nome)? SalaDellaPratica(SqliteConnection c, string praticaId)
    {
        using var cmd = c.CreateCommand();
        // With `LIMIT 1` and no `ORDER BY`, any one matching sala may be returned if several hold
        // the pratica.
        cmd.CommandText = "SELECT id, nome FROM sale WHERE pratica_id = $p AND deleted = 0 LIMIT 1";
        cmd.Parameters.AddWithValue("$p", praticaId);
        using var r = cmd.ExecuteReader();
        // The result is null when the pratica occupies no non-deleted sala.
        return r.Read() ? (r.GetString(0), r.GetString(1)) : null;
    }

    // ---- slide dell'ingresso ----

    public static List<object> ElencoSlide(Database db)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        // The URL is built from the id rather than the stored file name. `ServiSlide` looks up the
        // actual file from that id.
        cmd.CommandText = "SELECT id FROM sale_immagini WHERE deleted = 0 ORDER BY ordine, created_at";
        var lista = new List<object>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(new { id = r.GetString(0), url = "/media/slide/" + r.GetString(0) });
        return lista;
    }

    private static async Task<IResult> CaricaSlide(Database db, HttpRequest req)
    {
        // Requests without form content are rejected before the body is read.
        if (!req.HasFormContentType)
            return Results.BadRequest(Pratiche.Errore("Manca l'immagine"));
        var form = await req.ReadFormAsync();
        var file = form.Files.GetFile("immagine");
        if (file == null || file.Length == 0)
            return Results.BadRequest(Pratiche.Errore("Manca l'immagine"));
        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes.
        if (file.Length > 25 * 1024 * 1024)
            return Results.BadRequest(Pratiche.Errore("L'immagine supera i 25 MB"));
        byte[] bytes;
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            bytes = ms.ToArray();
        }
        // The extension comes from inspecting the bytes, not the uploaded name. A null result
        // means the format was not recognized.
        var ext = Foto.Estensione(bytes);
        if (ext == null) return Results.BadRequest(Pratiche.Errore("Il file non è un'immagine JPG, PNG o WEBP"));
        var id = Guid.NewGuid().ToString();
        var dir = Path.Combine(db.DataDir, "slide");
        Directory.CreateDirectory(dir);
        // The file is written before the row is inserted. Its name is the new id plus the detected
        // extension.
        await File.WriteAllBytesAsync(Path.Combine(dir, id + ext), bytes);
        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO sale_immagini (id, file, ordine, created_at, updated_at) VALUES ($id, $f, (SELECT COALESCE(MAX(ordine), 0) + 1 FROM sale_immagini), $t, $t)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$f", id + ext);
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.ExecuteNonQuery();
        }
        Database.InCoda(c, tx, "slide", id, "crea");
        tx.Commit();
        // The response is a 201 whose location is the media URL for the new slide.
        return Results.Created("/media/slide/" + id, new { id, url = "/media/slide/" + id });
    }

    private static IResult EliminaSlide(Database db, string id)
    {
        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The slide is only flagged as deleted, and its file stays on disk.
            cmd.CommandText = "UPDATE sale_immagini SET deleted = 1, updated_at = $t WHERE id = $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() == 0) return Results.NotFound(Pratiche.Errore("Immagine non trovata"));
        }
        Database.InCoda(c, tx, "slide", id, "elimina");
        tx.Commit();
        return Results.NoContent();
    }

    private static IResult ServiSlide(Database db, string id)
    {
        string? file;
        using (var c = db.Apri())
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT file FROM sale_immagini WHERE id = $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$id", id);
            file = cmd.ExecuteScalar() as string;
            // Unknown or deleted ids both give a bare 404.
            if (file == null) return Results.NotFound();
        }
        // Only the last path segment of the stored name is used, so the file is looked up directly
        // inside the `slide` folder.
        var percorso = Path.Combine(db.DataDir, "slide", Path.GetFileName(file));
        if (!File.Exists(percorso)) return Results.NotFound();
        // Any extension other than `.png` or `.webp` is served as JPEG.
        var tipo = Path.GetExtension(percorso) switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
        return Results.File(percorso, tipo);
    }
}
