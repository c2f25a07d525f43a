/*
 * Keeps the modelli_moduli table and each model's file folder in step with the VPS, in both
 * directions, through calls made by AiEvviria. A round runs Manda and then Scarica, from the timer
 * or from the POST endpoint, and skips entirely when no evviria_chiave is set. The sync column
 * drives it: 0 marks a local change still to send, and rows are set to -1 and then to 1 once they
 * match the VPS. Scarica asks only for changes after the revision saved in segreti. It saves the
 * new revision only after every model has been applied.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

// Sincronizzazione dei modelli moduli con il VPS: ciò che cambia su un lato
// va sull'altro, vince la modifica più recente, e senza chiave niente.
public static class SincroModelli
{
    /// <summary>
    /// Holds one round at a time; Sincronizza tries it without waiting.
    /// </summary>
    private static readonly SemaphoreSlim Blocco = new(1, 1);
    private static Timer? timer;
    /// <summary>
    /// Columns copied into the "dati" object sent for each model; Scarica reads the same keys back.
    /// </summary>
    private static readonly string[] Campi =
    {
        "nome", "descrizione", "codice", "file_nome", "stato", "versione", "obbligatorio", "condizione",
        "ordine", "struttura", "mappa", "chat", "created_at", "updated_at", "deleted",
    };

    /// <summary>
    /// Message of the last failed round, cleared when a round completes.
    /// </summary>
    public static string? UltimoErrore { get; private set; }
    public static DateTime? UltimaSincro { get; private set; }

    /// <summary>
    /// The first round starts after 20 seconds and then repeats every 2 minutes; both endpoints
    /// return the last time as HH:mm (null before any success) and the last error.
    /// </summary>
    public static void Avvia(WebApplication app, Database db)
    {
        timer = new Timer(_ => Sincronizza(db), null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(2));
        app.MapGet("/api/documenti/sincro", () => Results.Ok(new { quando = UltimaSincro?.ToString("HH:mm"), errore = UltimoErrore }));
        app.MapPost("/api/documenti/sincro", async () =>
        {
            // If a round is already running this returns at once, so the response shows the
            // previous status.
            await Sincronizza(db);
            return Results.Ok(new { quando = UltimaSincro?.ToString("HH:mm"), errore = UltimoErrore });
        });
    }

    // Anticipa il prossimo giro di sincronizzazione.
    public static void Presto() => timer?.Change(TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(2));

    /// <summary>
    /// Creates the folder as a side effect, so callers can list or write into it straight away.
    /// </summary>
    private static string Cartella(Database db, string id)
    {
        var dir = Path.Combine(db.DataDir, "documenti", "modelli", id);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file contents, the same form as the hashes kept in file_vps and
    /// listed by the VPS.
    /// </summary>
    private static string Sha(string f) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant();

    // Un nome di file senza cartelle, che resta dentro la cartella del modello.
    private static bool NomeFileSemplice(string nome) =>
        !string.IsNullOrEmpty(nome) && nome is not "." and not ".." && Path.GetFileName(nome) == nome
        && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !nome.Contains('/') && !nome.Contains('\\') && !nome.Contains(':');

    public static async Task Sincronizza(Database db)
    {
        // Without a key no network call is made and the status is left unchanged.
        if (string.IsNullOrWhiteSpace(Strumenti.Leggi(db).GetValueOrDefault("evviria_chiave"))) return;
        // A zero timeout means an overlapping timer tick or request is dropped instead of queued.
        if (!await Blocco.WaitAsync(0)) return;
        try
        {
            // Uploading first means pending local edits are already on the VPS, and marked synced,
            // before Scarica overwrites rows.
            await Manda(db);
            await Scarica(db);
            UltimaSincro = DateTime.Now;
            UltimoErrore = null;
        }
        catch (Exception e)
        {
            // Any failure ends the round; pending rows keep sync 0 and the revision is not
            // advanced, so the next round repeats the work.
            UltimoErrore = e.Message;
        }
        finally
        {
            Blocco.Release();
        }
    }

    private static async Task Manda(Database db)
    {
        List<Dictionary<string, object?>> daMandare;
        using (var c = db.Apri())
            daMandare = Righe(c, "SELECT * FROM modelli_moduli WHERE sync = 0");
        foreach (var riga in daMandare)
        {
            var id = (string)riga["id"]!;
            var dati = new JsonObject();
            foreach (var campo in Campi)
                dati[campo] = riga[campo] is long n ? JsonValue.Create(n) : JsonValue.Create(riga[campo]?.ToString());
            // Hashes of the files the VPS last reported for this model; a missing value means
            // every file is uploaded.
            var fileLocali = JsonNode.Parse(riga["file_vps"] as string ?? "{}")?.AsObject() ?? new JsonObject();
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(dati.ToJsonString(), Encoding.UTF8), "dati");
            var dir = Cartella(db, id);
            foreach (var f in Directory.GetFiles(dir)
                         .Where(f => Path.GetFileName(f) is "pagina.png" or "analisi.jpg" || Path.GetFileName(f).StartsWith("originale.")))
            {
                var nome = Path.GetFileName(f);
                // Skips a file whose hash equals the one the VPS reported, so only changed images
                // and originals are sent.
                if (fileLocali[nome]?.GetValue<string>() == Sha(f)) continue; // il VPS ce l'ha già
                form.Add(new ByteArrayContent(File.ReadAllBytes(f)), nome, nome);
            }
            var (st, body, _, errore) = await AiEvviria.Chiama(db, HttpMethod.Post, $"/documenti/modelli/{id}", form, TimeSpan.FromMinutes(3));
            // A non-200 reply stops the loop, and the remaining rows stay at sync 0.
            if (st != 200) throw new InvalidOperationException(errore ?? "Sincronizzazione dei modelli non riuscita");
            var r = JsonNode.Parse(body)!;
            using var conn = db.Apri();
            if (r["esito"]?.GetValue<string>() == "ok")
            {
                // Matching on updated_at means an edit made while the upload ran keeps sync 0 and
                // is sent again next round.
                Esegui(conn, "UPDATE modelli_moduli SET sync = -1, file_vps = $f WHERE id = $id AND updated_at IS $u AND sync = 0",
                    ("$f", r["file"]?.ToJsonString() ?? "{}"), ("$id", id), ("$u", riga["updated_at"]));
                Esegui(conn, "UPDATE modelli_moduli SET sync = 1 WHERE id = $id AND sync = -1", ("$id", id));
            }
            else
            {
                // On a non-ok esito the row is still marked synced and the revision is reset to
                // '0', so the next Scarica requests the list with dopo=0.
                Esegui(conn, "UPDATE modelli_moduli SET sync = -1 WHERE id = $id AND sync = 0", ("$id", id));
                Esegui(conn, "UPDATE modelli_moduli SET sync = 1 WHERE id = $id AND sync = -1", ("$id", id));
                Esegui(conn, "INSERT OR REPLACE INTO segreti(nome, valore) VALUES ('modelli_revisione', '0')");
            }
        }
    }

    private static async Task Scarica(Database db)
    {
        string rev;
        using (var c = db.Apri())
            rev = Riga(c, "SELECT valore FROM segreti WHERE nome = 'modelli_revisione'")?["valore"] as string ?? "0";
        var (st, j) = await AiEvviria.ChiamaJson(db, HttpMethod.Get, $"/documenti/modelli?dopo={Uri.EscapeDataString(rev)}");
        if (st != 200 || j is null) throw new InvalidOperationException("Elenco dei modelli sul VPS non disponibile");
        foreach (var mod in j["modelli"]!.AsArray())
        {
            var id = mod!["id"]!.GetValue<string>();
            // The id becomes a folder name and a URL segment, so values like "../x" or ids over 40
            // characters are ignored.
            if (!Regex.IsMatch(id, "^[A-Za-z0-9-]{1,40}$")) continue;
            var dati = mod["dati"]!.AsObject();
            var aggVps = mod["aggiornato_pc"]?.GetValue<string>() ?? "";
            // Chi è più nuovo vince: se qui c'è già una modifica non mandata e è più recente,
            // la lasciamo stare, viene mandata al giro dopo.
            using (var c = db.Apri())
            {
                var locale = Riga(c, "SELECT updated_at, sync FROM modelli_moduli WHERE id = $id", ("$id", id));
                // Timestamps are compared as strings, so this acts as a time comparison only when
                // both sides use the same sortable format.
                if (locale != null && Convert.ToInt64(locale["sync"]) == 0 && string.CompareOrdinal(locale["updated_at"] as string ?? "", aggVps) > 0)
                    continue;
            }
            // String values come back unquoted, while numbers, objects and arrays come back as
            // their JSON text.
            string? Testo(string k) => dati[k] is null ? null : (dati[k]!.GetValueKind() == JsonValueKind.String ? dati[k]!.GetValue<string>() : dati[k]!.ToJsonString());
            // For example a versione of 3 or "3" gives 3, and a missing or non-numeric value gives
            // the default d.
            long Numero(string k, long d = 0) => long.TryParse(Testo(k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ? x : d;
            // i file
            var dir = Cartella(db, id);
            var file = mod["file"]?.AsObject() ?? new JsonObject();
            foreach (var (nome, atteso) in file)
            {
                if (!NomeFileSemplice(nome)) continue;
                var locali = Path.Combine(dir, nome);
                // Files whose local hash already equals the listed one are not downloaded again.
                if (File.Exists(locali) && Sha(locali) == atteso?.GetValue<string>()) continue;
                var (st2, bytes, _, errore) = await AiEvviria.Chiama(db, HttpMethod.Get, $"/documenti/modelli/{id}/{nome}", null, TimeSpan.FromMinutes(3));
                if (st2 != 200) throw new InvalidOperationException(errore ?? "File del modello non scaricato");
                // Any earlier originale.* file is deleted first, so an original with a new
                // extension leaves just one original in the folder.
                if (nome.StartsWith("originale."))
                    foreach (var vecchio in Directory.GetFiles(dir, "originale.*")) File.Delete(vecchio);
                File.WriteAllBytes(locali, bytes);
            }
            using (var c = db.Apri())
            {
                // created_at is set only on insert; an update keeps the local creation time, and
                // file_vps stores the VPS hashes for Manda's skip check.
                Esegui(c,
                    @"INSERT INTO modelli_moduli (id, nome, descrizione, codice, file_nome, stato, versione, obbligatorio, condizione, ordine, struttura, mappa, chat,
    created_at, updated_at, deleted, sync, file_vps)
VALUES ($id, $nome, $descr, $codice, $fn, $stato, $ver, $obb, $cond, $ord, $s, $m, $chat, $cr, $up, $del, -1, $fv)
ON CONFLICT(id) DO UPDATE SET nome = $nome, descrizione = $descr, codice = $codice, file_nome = $fn, stato = $stato, versione = $ver,
    obbligatorio = $obb, condizione = $cond, ordine = $ord, struttura = $s, mappa = $m, chat = $chat, updated_at = $up, deleted = $del,
    sync = -1, file_vps = $fv",
                    ("$id", id), ("$nome", Testo("nome") ?? "Modello"), ("$descr", Testo("descrizione")), ("$codice", Testo("codice")), ("$fn", Testo("file_nome")),
                    ("$stato", Testo("stato") ?? "bozza"), ("$ver", Numero("versione", 1)), ("$obb", Numero("obbligatorio")), ("$cond", Testo("condizione")),
                    ("$ord", Numero("ordine", 100)), ("$s", Testo("struttura")), ("$m", Testo("mappa")), ("$chat", Testo("chat")),
                    ("$cr", Testo("created_at") ?? aggVps), ("$up", aggVps), ("$del", Numero("deleted")), ("$fv", file.ToJsonString()));
                // Completes the -1 to 1 step, leaving the row synced so Manda does not send it
                // back.
                Esegui(c, "UPDATE modelli_moduli SET sync = 1 WHERE id = $id AND sync = -1", ("$id", id));
            }
        }
        // Reached only if every model and file succeeded; an exception earlier leaves the old
        // revision for the next round.
        using (var c = db.Apri())
            Esegui(c, "INSERT OR REPLACE INTO segreti(nome, valore) VALUES ('modelli_revisione', $r)", ("$r", j["revisione"]!.ToJsonString()));
    }

    /// <summary>
    /// Null arguments are bound as DBNull; returns the number of affected rows.
    /// </summary>
    private static int Esegui(SqliteConnection c, string sql, params (string, object?)[] par)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nome, val) in par) cmd.Parameters.AddWithValue(nome, val ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each row becomes a dictionary keyed by column name, with SQL NULL turned into null.
    /// </summary>
    private static List<Dictionary<string, object?>> Righe(SqliteConnection c, string sql, params (string, object?)[] par)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in par) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var lista = new List<Dictionary<string, object?>>();
        while (r.Read())
        {
            var d = new Dictionary<string, object?>();
            for (var i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            lista.Add(d);
        }
        return lista;
    }

    /// <summary>
    /// Returns the first row, or null when the query finds none.
    /// </summary>
    private static Dictionary<string, object?>? Riga(SqliteConnection c, string sql, params (string, object?)[] par)
        => Righe(c, sql, par).FirstOrDefault();
}
