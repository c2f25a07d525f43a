/*
 * Manages the photos attached to a pratica. It maps HTTP endpoints to list, upload, choose the
 * main photo, soft-delete and serve files, and offers SalvaBytes for uploads that arrive as plain
 * bytes. An upload is recognised by its leading bytes, written to db.FotoDir under a new GUID
 * name, then recorded in the foto table inside a transaction. Every change that commits also
 * queues an entry through Database.InCoda. Changing the main photo updates the pratiche row and
 * queues that row as well. Trova is the shared lookup that hides deleted rows, so deleted photos
 * can be neither served nor chosen again.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

// Una pratica è un palco; le foto sono l'ingresso. Partiamo semplice: una lista,
// un pulsante "carica".
public static class Foto
{
    /// <summary>
    /// Limit in bytes, 25 × 1024 × 1024 = 26,214,400. The L suffix keeps the multiplication in long
    /// arithmetic, so it compares directly with IFormFile.Length.
    /// </summary>
    private const long DimensioneMassima = 25 * 1024L * 1024L;

    public static void Registra(WebApplication app, Database db)
    {
        // All five routes share the same Database, and each handler opens its own connection
        // through db.Apri.
        app.MapGet("/api/pratiche/{id}/foto",
            (string id) => Elenco(db, id));

        // The upload reads a multipart form, so antiforgery validation is switched off for this
        // endpoint only; the other routes take just path values.
        app.MapPost("/api/pratiche/{id}/foto",
            async (string id, HttpRequest req) => await Carica(db, id, req))
            .DisableAntiforgery();

        app.MapPost("/api/foto/{fotoId}/principale",
            (string fotoId) => ImpostaPrincipale(db, fotoId));

        app.MapDelete("/api/foto/{fotoId}",
            (string fotoId) => Elimina(db, fotoId));

        app.MapGet("/media/foto/{fotoId}",
            (string fotoId) => Servi(db, fotoId));
    }

    // -------- elenco --------

    static IResult Elenco(Database db, string praticaId)
    {
        // The pratica is read first because its foto_principale drives the per-row flag, and a
        // missing pratica returns 404 before any photo query runs.
        using var c = db.Apri();
        var p = Pratiche.Leggi(c, praticaId);
        if (p is null) return Results.NotFound(Pratiche.Errore("Pratica non trovata"));

        using var cmd = c.CreateCommand();
        // Rows with deleted = 1 are skipped and the oldest photo comes first, the same ordering
        // Elimina uses to pick a replacement main photo.
        cmd.CommandText = "SELECT id, descrizione, larghezza, altezza, created_at, origine_id FROM foto " +
            "WHERE pratica_id = $p AND deleted = 0 ORDER BY created_at";
        cmd.Parameters.AddWithValue("$p", praticaId);

        var rit = new List<object>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetString(0);
            // Nullable columns become JSON null. principale is true only for the row whose id
            // equals the pratica's foto_principale, so when that field is null every row reports
            // false.
            rit.Add(new
            {
                id,
                url = "/media/foto/" + id,
                descrizione = r.IsDBNull(1) ? null : r.GetString(1),
                larghezza = r.IsDBNull(2) ? (long?)null : r.GetInt64(2),
                altezza = r.IsDBNull(3) ? (long?)null : r.GetInt64(3),
                principale = id == p["foto_principale"] as string,
                creata = r.GetString(4),
                origine = r.IsDBNull(5) ? (string?)null : r.GetString(5),
            });
        }
        return Results.Ok(rit);
    }

    // L'inizio di un file riconosce la foto: JPG, PNG e WEBP partono con il loro
    // numero magico. Capirlo qui tiene fuori anche chi forza
    // l'interfaccia a spedire altro.
    public static string? Estensione(ReadOnlySpan<byte> b)
    {
        // Only leading bytes are compared: offsets 0–2 for JPG, offsets 0–3 for PNG once at least
        // 8 bytes exist, and offsets 0–3 plus 8–11 for WEBP. A buffer shorter than the required
        // length, or an unknown header, yields null.
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
        if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
            b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return ".webp";
        return null;
    }

    // -------- carica --------

    static async Task<IResult> Carica(Database db, string praticaId, HttpRequest req)
    {
        // A non-form request and a missing or empty "foto" part both produce the same 400 message.
        if (!req.HasFormContentType) return Results.BadRequest(Pratiche.Errore("Manca il file della foto"));
        var form = await req.ReadFormAsync();
        var file = form.Files.GetFile("foto");
        if (file is null || file.Length == 0) return Results.BadRequest(Pratiche.Errore("Manca il file della foto"));
        // The size is checked from the declared length before any bytes are copied into memory.
        // For example, 26,214,401 bytes is refused and 26,214,400 is accepted.
        if (file.Length > DimensioneMassima) return Results.BadRequest(Pratiche.Errore("La foto supera i 25 MB"));

        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var byteFoto = ms.ToArray();
        // The extension comes from the content, not from the uploaded file name. It is used for
        // the name on disk and later lets Servi pick the content type.
        var ext = Estensione(byteFoto);
        if (ext is null) return Results.BadRequest(Pratiche.Errore("Il file non è una foto JPG, PNG o WEBP"));

        using var c = db.Apri();
        var pratica = Pratiche.Leggi(c, praticaId);
        if (pratica is null) return Results.NotFound(Pratiche.Errore("Pratica non trovata"));

        var id = Guid.NewGuid().ToString();
        var nomeFile = id + ext;
        // The file is written to disk before the database transaction starts, under the GUID name
        // that the inserted row then stores in its file column.
        await File.WriteAllBytesAsync(Path.Combine(db.FotoDir, nomeFile), byteFoto);

        var descrizione = form["descrizione"].ToString();
        var ora = Database.Adesso();
        // This is decided from the pratica read before the transaction: it is true when the
        // pratica has no main photo yet, so the first upload becomes the main one.
        var principale = pratica["foto_principale"] == null; // la prima foto diventa la principale

        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO foto (id, pratica_id, file, descrizione, larghezza, altezza, byte, origine_id, created_at, updated_at)
                VALUES ($id, $p, $f, $d, $l, $a, $b, $o, $t, $t)
                """;
            // Tiene insieme: una ripresa mostra un'immagine sola, non una per copia.
            var origine = form["origine"].ToString();
            string? origineRoot = null;
            // A blank origine leaves origine_id null. Otherwise the query returns the referenced
            // photo's own origine_id, or its id when it has none, so a copy of a copy points at
            // the first photo: uploading from B, whose origine_id is A, stores A. An id from
            // another pratica, or one that does not exist, yields null.
            if (!string.IsNullOrWhiteSpace(origine))
            {
                using var o = c.CreateCommand();
                o.Transaction = tx;
                o.CommandText = "SELECT COALESCE(origine_id, id) FROM foto WHERE id = $o AND pratica_id = $p";
                o.Parameters.AddWithValue("$o", origine.Trim());
                o.Parameters.AddWithValue("$p", praticaId);
                origineRoot = o.ExecuteScalar() as string;
            }
            cmd.Parameters.AddWithValue("$o", (object?)origineRoot ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$p", praticaId);
            cmd.Parameters.AddWithValue("$f", nomeFile);
            cmd.Parameters.AddWithValue("$d", string.IsNullOrWhiteSpace(descrizione) ? (object)DBNull.Value : descrizione.Trim());
            // Width and height go through Numero, so a value that is not an integer or falls
            // outside 1–49999 is stored as NULL rather than rejected.
            cmd.Parameters.AddWithValue("$l", Numero("larghezza") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$a", Numero("altezza") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$b", byteFoto.Length);
            cmd.Parameters.AddWithValue("$t", ora);
            cmd.ExecuteNonQuery();
        }
        // The main-photo update and the queue entries share the insert's transaction, so they
        // commit together.
        if (principale) SegnaPrincipale(c, tx, praticaId, id);
        Database.InCoda(c, tx, "foto", id, "crea");
        tx.Commit();

        return Results.Created("/media/foto/" + id, new { id, url = "/media/foto/" + id, principale });

        // Lette a parte, con TryParse: un numero non valido diventa semplicemente assente.
        int? Numero(string k) => int.TryParse(form[k], out var n) && n > 0 && n < 50000 ? n : null;
    }

    // Stesso salvataggio, ma viene dal telefono: niente più form, solo i byte.
    // Torna l'id della foto, o null se la pratica non c'è o il file non è foto.
    internal static string? SalvaBytes(Database db, string praticaId, byte[] byteFoto)
    {
        var ext = Estensione(byteFoto);
        // The content check is the same as in Carica, with the size limit applied to bytes already
        // in hand. Unlike Carica, a missing pratica returns null here instead of a 404.
        if (ext is null || byteFoto.Length > DimensioneMassima) return null;

        using var c = db.Apri();
        if (Pratiche.Leggi(c, praticaId) is not { } pr) return null;
        var id = Guid.NewGuid().ToString();
        File.WriteAllBytes(Path.Combine(db.FotoDir, id + ext), byteFoto);

        var ora = Database.Adesso();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // This insert fills fewer columns than Carica's: there is no width, height or origin,
            // and the description is fixed.
            cmd.CommandText = "INSERT INTO foto (id, pratica_id, file, descrizione, byte, created_at, updated_at) VALUES ($id, $p, $f, $d, $b, $t, $t)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$p", praticaId);
            cmd.Parameters.AddWithValue("$f", id+ext);
            cmd.Parameters.AddWithValue("$d", "Dal telefono");
            cmd.Parameters.AddWithValue("$b", byteFoto.LongLength);
            cmd.Parameters.AddWithValue("$t", ora);
            cmd.ExecuteNonQuery();
        }
        if (pr["foto_principale"] == null) SegnaPrincipale(c, tx, praticaId, id);
        Database.InCoda(c, tx, "foto", id, "crea");
        tx.Commit();
        return id;
    }

    // -------- principale · elimina --------

    static void SegnaPrincipale(SqliteConnection c, SqliteTransaction tx, string praticaId, string? fotoId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE pratiche SET foto_principale = $f, updated_at = $t WHERE id = $p";
        // A null fotoId clears foto_principale; Elimina relies on this when no photos remain.
        cmd.Parameters.AddWithValue("$f", (object?)fotoId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", Database.Adesso());
        cmd.Parameters.AddWithValue("$p", praticaId);
        cmd.ExecuteNonQuery();
        Database.InCoda(c, tx, "pratica", praticaId, "aggiorna");
    }

    static (string PraticaId, string File)? Trova(SqliteConnection c, string fotoId)
    {
        using var cmd = c.CreateCommand();
        // Deleted rows are invisible here, so ImpostaPrincipale, Elimina and Servi all answer 404
        // for them.
        cmd.CommandText = "SELECT pratica_id, file FROM foto WHERE id = $id AND deleted = 0";
        cmd.Parameters.AddWithValue("$id", fotoId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetString(0), r.GetString(1)) : null;
    }

    static IResult ImpostaPrincipale(Database db, string fotoId)
    {
        using var c = db.Apri();
        var f = Trova(c, fotoId);
        if (f is null) return Results.NotFound(Pratiche.Errore("Foto non trovata"));
        using var tx = c.BeginTransaction();
        SegnaPrincipale(c, tx, f.Value.PraticaId, fotoId);
        tx.Commit();
        return Results.NoContent();
    }

    static IResult Elimina(Database db, string fotoId)
    {
        using var c = db.Apri();
        var f = Trova(c, fotoId);
        if (f is null) return Results.NotFound(Pratiche.Errore("Foto non trovata"));
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // This is a soft delete: only the flag changes, and the file stays in FotoDir.
            cmd.CommandText = "UPDATE foto SET deleted = 1, updated_at = $t WHERE id = $id";
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", fotoId);
            cmd.ExecuteNonQuery();
        }
        // Se era la principale, ripiego sulla prossima: la pratica non resta senza volto.
        var pratica = Pratiche.Leggi(c, f.Value.PraticaId)!;
        // The replacement query runs after the UPDATE and inside the same transaction, so the
        // photo just deleted is excluded. The oldest remaining photo becomes main, or the field is
        // cleared when none is left.
        if (pratica["foto_principale"] as string == fotoId)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT id FROM foto WHERE pratica_id = $p AND deleted = 0 ORDER BY created_at LIMIT 1";
            cmd.Parameters.AddWithValue("$p", f.Value.PraticaId);
            var succ = cmd.ExecuteScalar() as string;
            SegnaPrincipale(c, tx, f.Value.PraticaId, succ);
        }
        Database.InCoda(c, tx, "foto", fotoId, "elimina");
        tx.Commit();
        return Results.NoContent();
    }

    // -------- servi --------

    static IResult Servi(Database db, string fotoId)
    {
        using var c = db.Apri();
        var f = Trova(c, fotoId);
        if (f is null) return Results.NotFound();
        // Path.GetFileName keeps only the final name component of the stored value, so the file is
        // looked up directly inside FotoDir.
        var percorso = Path.Combine(db.FotoDir, Path.GetFileName(f.Value.File));
        if (!File.Exists(percorso)) return Results.NotFound();
        // The content type follows the extension written at upload; anything other than .png or
        // .webp is sent as image/jpeg.
        var tipo = Path.GetExtension(percorso) switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };
        return Results.File(percorso, tipo);
    }
}
