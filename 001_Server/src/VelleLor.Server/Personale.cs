/*
 * Serves the HTTP endpoints for the agency's staff and vehicle registers and for linking them to a
 * case, plus helpers that case code calls with its own connection. Register writes go through the
 * generic Salva and Elimina, where the table name picks the field whitelist, the checks and the
 * entity name queued by Database.InCoda. SalvaDellaPratica replaces the link tables
 * pratica_personale and pratica_mezzi. Deletes only set deleted = 1, and every read here filters
 * deleted = 0. AssegnaPredefiniti and AggiungiRuoli run inside the caller's transaction and leave
 * the commit to it.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

/// <summary>Il personale dell'agenzia e i mezzi, e chi e con che cosa lavora su una pratica
/// (direttore tecnico, incaricato dell'istanza, dichiarante del verbale).</summary>
public static class Personale
{
    /// <summary>
    /// JSON property names Salva accepts for a person. Any other property is dropped without an
    /// error, and each accepted name is used directly as an SQL column name.
    /// </summary>
    private static readonly string[] CampiPersona =
    {
        "cognome", "nome", "ruolo", "qualifica", "luogo_nascita", "data_nascita",
        "attestato_ente", "attestato_data", "telefono", "predefinito", "attivo",
    };
    /// <summary>
    /// The same whitelist for a vehicle.
    /// </summary>
    private static readonly string[] CampiMezzo =
        { "tipo", "targa", "marca_modello", "anno", "colore", "autorizzazione", "note", "attivo" };

    /// <summary>
    /// Allowed "ruolo" values. Tra checks a value only when one is present, so null clears the
    /// field.
    /// </summary>
    private static readonly string[] Ruoli = { "direttore_tecnico", "operatore", "autista", "impiegato", "altro" };
    /// <summary>
    /// Allowed "predefinito" values. Salva keeps each one on at most one person, and
    /// AssegnaPredefiniti reads them for new cases.
    /// </summary>
    private static readonly string[] Predefiniti = { "direttore", "istanza" };
    /// <summary>
    /// The keys are the only accepted "tipo" values. The labels build Linea's text, where an
    /// unknown key shows as "Mezzo".
    /// </summary>
    public static readonly Dictionary<string, string> TipiMezzo = new()
    {
        ["carro_funebre"] = "Carro funebre", ["carro_fioriera"] = "Carro fioriera", ["furgone"] = "Furgone",
        ["auto_scorta"] = "Auto di scorta", ["altro"] = "Mezzo",
    };
    // I ruoli di una pratica che nominano una persona del personale.
    private static readonly string[] CampiRuolo = { "direttore_id", "verbale_dichiarante_id", "istanza_incaricato_id" };

    /// <summary>
    /// Both registers share Salva and Elimina, so a route's table name also decides the fields, the
    /// checks and the queued entity.
    /// </summary>
    public static void Registra(WebApplication app, Database db)
    {
        app.MapGet("/api/personale", () => Results.Ok(Elenco(db, "personale", "cognome, nome")));
        app.MapPost("/api/personale", (JsonElement corpo) => Salva(db, "personale", null, corpo));
        app.MapPut("/api/personale/{id}", (string id, JsonElement corpo) => Salva(db, "personale", id, corpo));
        app.MapDelete("/api/personale/{id}", (string id) => Elimina(db, "personale", id));
        app.MapGet("/api/mezzi", () => Results.Ok(Elenco(db, "mezzi", "tipo, targa")));
        app.MapPost("/api/mezzi", (JsonElement corpo) => Salva(db, "mezzi", null, corpo));
        app.MapPut("/api/mezzi/{id}", (string id, JsonElement corpo) => Salva(db, "mezzi", id, corpo));
        app.MapDelete("/api/mezzi/{id}", (string id) => Elimina(db, "mezzi", id));

        app.MapGet("/api/pratiche/{id}/personale", (string id) =>
        {
            using var c = db.Apri();
            // The case is looked up first, so an unknown id gives 404 instead of two empty lists.
            return Pratiche.Leggi(c, id) is null ? Results.NotFound(Pratiche.Errore("Pratica non trovata")) : Results.Ok(DellaPratica(c, id));
        });
        app.MapPut("/api/pratiche/{id}/personale", (string id, JsonElement corpo) => SalvaDellaPratica(db, id, corpo));
    }

    // ---------------- anagrafiche ----------------

    private static List<Dictionary<string, object?>> Righe(SqliteConnection c, string sql, params (string, object?)[] par)
    {
        // Runs a query and returns each row as a dictionary from column name to value, with
        // database NULL turned into null. Null parameters are bound as DBNull.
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

    private static List<Dictionary<string, object?>> Elenco(Database db, string tabella, string ordine)
    {
        using var c = db.Apri();
        // Table and order are interpolated into the SQL text rather than bound, so they must be
        // fixed strings like those in Registra.
        return Righe(c, $"SELECT * FROM {tabella} WHERE deleted = 0 ORDER BY {ordine}");
    }

    private static IResult Salva(Database db, string tabella, string? id, JsonElement corpo)
    {
        // The table name switches the whitelist, the validation branch and the entity name used in
        // the queue.
        var persona = tabella == "personale";
        var v = new Dictionary<string, object?>();
        if (corpo.ValueKind == JsonValueKind.Object)
            foreach (var p in corpo.EnumerateObject())
            {
                if (!(persona ? CampiPersona : CampiMezzo).Contains(p.Name)) continue;
                // Strings are trimmed, numbers keep their raw JSON text (2015 becomes "2015"), and
                // booleans become "1" or "0". Null, arrays and objects become null, and so do
                // empty strings at the next step, so sending "" clears a column on update.
                var testo = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString()?.Trim(),
                    JsonValueKind.Number => p.Value.GetRawText(),
                    JsonValueKind.True => "1",
                    JsonValueKind.False => "0",
                    _ => null,
                };
                v[p.Name] = string.IsNullOrEmpty(testo) ? null : testo;
            }

        var e = new Dictionary<string, string>();
        // On create a field is missing when absent or null. On update it is missing only when sent
        // empty, and an absent field keeps its stored value. So PUT {"nome":"Anna"} passes while
        // PUT {"cognome":""} fails.
        bool Manca(string k) => id is null ? v.GetValueOrDefault(k) is null : v.ContainsKey(k) && v[k] is null;
        void Tra(string k, string[] ammessi)
        {
            if (v.GetValueOrDefault(k) is string s && !ammessi.Contains(s)) e[k] = "Valore non previsto";
        }
        if (persona)
        {
            if (Manca("cognome")) e["cognome"] = "Scrivi il cognome";
            Tra("ruolo", Ruoli);
            Tra("predefinito", Predefiniti);
            // Dates must be exactly yyyy-MM-dd: "1980-03-05" passes, while "5/3/1980" gets "Data
            // non valida".
            foreach (var k in new[] { "data_nascita", "attestato_data" })
                if (v.GetValueOrDefault(k) is string d && !DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    e[k] = "Data non valida";
        }
        else
        {
            // A plate that is present is upper-cased and its spaces removed, so "ab 123 cd" is
            // stored as "AB123CD".
            if (Manca("targa")) e["targa"] = "Scrivi la targa";
            else if (v.GetValueOrDefault("targa") is string t) v["targa"] = t.ToUpperInvariant().Replace(" ", "");
            // A create without a type, or an update that sends tipo as null, gets carro_funebre.
            // An update that leaves tipo out keeps the stored type.
            if ((id is null || v.ContainsKey("tipo")) && v.GetValueOrDefault("tipo") is null) v["tipo"] = "carro_funebre";
            Tra("tipo", TipiMezzo.Keys.ToArray());
        }
        // JSON true/false and the numbers 0/1 land here as "1"/"0". Any other value, such as "2",
        // is rejected.
        Tra("attivo", new[] { "0", "1" });
        // The length error is not tied to one field, so it is reported under the key "_".
        if (v.Values.Any(x => x is string s && s.Length > 200)) e["_"] = "Testo troppo lungo";
        if (e.Count > 0) return Results.BadRequest(Pratiche.Errore("Controlla i campi segnati", e));

        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        var nuovo = id is null;
        // Create and update share the rest of the code once the id is known.
        id ??= Guid.NewGuid().ToString();
        // updated_at joins v so it is written by both the INSERT and the UPDATE column lists.
        v["updated_at"] = Database.Adesso();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            if (nuovo)
            {
                v["id"] = id;
                v["created_at"] = v["updated_at"];
                // The columns come from v's keys: whitelisted names plus id, created_at and
                // updated_at. Each one is bound as $name.
                cmd.CommandText = $"INSERT INTO {tabella} ({string.Join(", ", v.Keys)}) VALUES ({string.Join(", ", v.Keys.Select(k => "$" + k))})";
            }
            else
                cmd.CommandText = $"UPDATE {tabella} SET {string.Join(", ", v.Keys.Select(k => $"{k} = ${k}"))} WHERE id = $id AND deleted = 0";
            foreach (var (k, val) in v) cmd.Parameters.AddWithValue("$" + k, val ?? DBNull.Value);
            // On update v has no "id" key, since id is not whitelisted, so the WHERE parameter is
            // added separately.
            if (!nuovo) cmd.Parameters.AddWithValue("$id", id);
            // Zero rows means the id is unknown or already deleted. Returning here disposes the
            // uncommitted transaction, so nothing is written.
            if (cmd.ExecuteNonQuery() == 0) return Results.NotFound(Pratiche.Errore("Non trovato"));
        }
        // "predefinito" è di una persona sola: chi lo aveva lo perde
        if (persona && v.GetValueOrDefault("predefinito") is string pred)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // Runs in the same transaction, so the new holder and the cleared holders commit
            // together.
            cmd.CommandText = "UPDATE personale SET predefinito = NULL, updated_at = $t WHERE predefinito = $p AND id != $id";
            cmd.Parameters.AddWithValue("$t", v["updated_at"]);
            cmd.Parameters.AddWithValue("$p", pred);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        // The queue entry commits atomically with the change, or not at all.
        Database.InCoda(c, tx, persona ? "persona" : "mezzo", id, "salva");
        tx.Commit();
        // The row is read back after the commit so the response carries every column, including
        // those not sent.
        var riga = Righe(c, $"SELECT * FROM {tabella} WHERE id = $id", ("$id", id))[0];
        return nuovo ? Results.Created($"/api/{tabella}/{id}", riga) : Results.Ok(riga);
    }

    /// <summary>
    /// Soft delete. Deleting an id that is already deleted gives 404.
    /// </summary>
    private static IResult Elimina(Database db, string tabella, string id)
    {
        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = $"UPDATE {tabella} SET deleted = 1, updated_at = $t WHERE id = $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() == 0) return Results.NotFound(Pratiche.Errore("Non trovato"));
        }
        Database.InCoda(c, tx, tabella == "personale" ? "persona" : "mezzo", id, "elimina");
        tx.Commit();
        return Results.NoContent();
    }

    // ---------------- sulla pratica ----------------

    private static object DellaPratica(SqliteConnection c, string id) => new
    {
        personale = Righe(c, "SELECT p.* FROM personale p JOIN pratica_personale pp ON pp.personale_id = p.id WHERE pp.pratica_id = $id AND p.deleted = 0 ORDER BY p.cognome, p.nome", ("$id", id)),
        mezzi = Righe(c, "SELECT m.* FROM mezzi m JOIN pratica_mezzi pm ON pm.mezzo_id = m.id WHERE pm.pratica_id = $id AND m.deleted = 0 ORDER BY m.tipo, m.targa", ("$id", id)),
    };

    // PUT { personale: [id…], mezzi: [id…] }: le persone e i mezzi della pratica (solo gli elenchi inviati).
    private static IResult SalvaDellaPratica(Database db, string id, JsonElement corpo)
    {
        using var c = db.Apri();
        // Ids are checked with this connection before any transaction is opened.
        if (Pratiche.Leggi(c, id) is null) return Results.NotFound(Pratiche.Errore("Pratica non trovata"));
        var elenchi = new Dictionary<string, List<string>>();
        var e = new Dictionary<string, string>();
        // Each list is optional: a key absent from the body leaves that link table as it is.
        foreach (var (chiave, tabella) in new[] { ("personale", "personale"), ("mezzi", "mezzi") })
        {
            if (corpo.ValueKind != JsonValueKind.Object || !corpo.TryGetProperty(chiave, out var a)) continue;
            // A non-array value or a non-string item becomes "", which matches no row and fails
            // validation. Duplicates are removed, and an empty array passes and clears every link.
            var ids = a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").Distinct().ToList()
                : new List<string> { "" };
            // One query per id. A single unknown or deleted id rejects the whole list.
            if (ids.Any(x => Righe(c, $"SELECT id FROM {tabella} WHERE id = $id AND deleted = 0", ("$id", x)).Count == 0))
                e[chiave] = "Scegli dall'elenco";
            elenchi[tabella] = ids;
        }
        if (e.Count > 0) return Results.BadRequest(Pratiche.Errore("Controlla i campi segnati", e));
        using var tx = c.BeginTransaction();
        foreach (var (tabella, ids) in elenchi)
        {
            var (legame, colonna) = tabella == "personale" ? ("pratica_personale", "personale_id") : ("pratica_mezzi", "mezzo_id");
            // Replaces the list: every link of the case is deleted, then the sent ids are inserted
            // in the same transaction.
            Esegui(c, tx, $"DELETE FROM {legame} WHERE pratica_id = $p", ("$p", id));
            foreach (var x in ids)
                Esegui(c, tx, $"INSERT INTO {legame} (pratica_id, {colonna}) VALUES ($p, $x)", ("$p", id), ("$x", x));
        }
        // The change is queued as an update of the case, not of the staff or the vehicles.
        Database.InCoda(c, tx, "pratica", id, "aggiorna");
        tx.Commit();
        // Answers with the same shape as the GET, read after the commit.
        return Results.Ok(DellaPratica(c, id));
    }

    /// <summary>
    /// Runs one parameterised write inside the given transaction and ignores the row count.
    /// </summary>
    private static void Esegui(SqliteConnection c, SqliteTransaction tx, string sql, params (string, object?)[] par)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (n, v) in par) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only a string id can match. It does not check attivo, so inactive people are returned too.
    /// </summary>
    private static Dictionary<string, object?>? Persona(SqliteConnection c, object? id) =>
        id is string s ? Righe(c, "SELECT * FROM personale WHERE id = $id AND deleted = 0", ("$id", s)).FirstOrDefault() : null;

    private static string? Linea(SqliteConnection c, string praticaId)
    {
        // Ordered by type key, so furgone AB123CD and carro_funebre XY987ZW give "Carro funebre
        // XY987ZW, Furgone AB123CD".
        var mezzi = Righe(c, "SELECT m.tipo, m.targa FROM mezzi m JOIN pratica_mezzi pm ON pm.mezzo_id = m.id WHERE pm.pratica_id = $p AND m.deleted = 0 ORDER BY m.tipo, m.targa", ("$p", praticaId))
            .Select(m => $"{TipiMezzo.GetValueOrDefault(m["tipo"] as string ?? "", "Mezzo")} {m["targa"]}").ToList();
        return mezzi.Count == 0 ? null : string.Join(", ", mezzi);
    }

    /// <summary>Il direttore tecnico ("Cognome Nome") e i mezzi della pratica in una riga; null dove non c'è.</summary>
    public static (string? direttore, string? mezzi) Riassunto(SqliteConnection c, string praticaId, string? direttoreId)
    {
        var d = Persona(c, direttoreId);
        // Trim drops the trailing space when nome is null: "Rossi ".
        return (d is null ? null : $"{d["cognome"]} {d["nome"]}".Trim(), Linea(c, praticaId));
    }

    /// <summary>Una pratica nuova prende il direttore e l'incaricato dell'istanza predefiniti, se il corpo non li nomina.</summary>
    public static void AssegnaPredefiniti(SqliteConnection c, SqliteTransaction tx, string id, Dictionary<string, object?> v)
    {
        // Only the people found here are passed to AggiungiRuoli. Roles the caller set are left to
        // the caller.
        var assegnati = new Dictionary<string, object?>();
        foreach (var (campo, predefinito) in new[] { ("direttore_id", "direttore"), ("istanza_incaricato_id", "istanza") })
        {
            // A role the body already names is never overwritten.
            if (v.GetValueOrDefault(campo) is not null) continue;
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // il direttore predefinito dev'essere un direttore tecnico, come quello scelto a mano
            cmd.CommandText = "SELECT id FROM personale WHERE predefinito = $p AND attivo = 1 AND deleted = 0"
                + " AND ($p != 'direttore' OR ruolo = 'direttore_tecnico') LIMIT 1";
            cmd.Parameters.AddWithValue("$p", predefinito);
            // With no active holder the field stays null.
            if (cmd.ExecuteScalar() is not string pid) continue;
            // Updates the case row directly in the caller's transaction.
            Esegui(c, tx, $"UPDATE pratiche SET {campo} = $x WHERE id = $id", ("$x", pid), ("$id", id));
            assegnati[campo] = pid;
        }
        AggiungiRuoli(c, tx, id, assegnati);
    }

    /// <summary>Chi è nominato nei ruoli dev'essere una persona attiva; il direttore un direttore tecnico.</summary>
    public static void ControllaRuoli(SqliteConnection c, Dictionary<string, object?> v, Dictionary<string, string> e)
    {
        // Only string values are checked; absent or null roles pass. Errors are added to the
        // caller's e under the field name.
        foreach (var campo in CampiRuolo)
        {
            if (v.GetValueOrDefault(campo) is not string pid) continue;
            var p = Persona(c, pid);
            // Convert.ToInt64 is used because SQLite returns integers as long.
            if (p is null || Convert.ToInt64(p["attivo"]) != 1) e[campo] = "Persona non trovata o non attiva";
            else if (campo == "direttore_id" && p["ruolo"] as string != "direttore_tecnico") e[campo] = "Non è un direttore tecnico";
        }
    }

    /// <summary>Le persone nominate nei ruoli entrano nel personale della pratica.</summary>
    public static void AggiungiRuoli(SqliteConnection c, SqliteTransaction tx, string id, Dictionary<string, object?> v)
    {
        // INSERT OR IGNORE skips a conflicting row instead of failing the caller's transaction.
        foreach (var campo in CampiRuolo)
            if (v.GetValueOrDefault(campo) is string pid)
                Esegui(c, tx, "INSERT OR IGNORE INTO pratica_personale (pratica_id, personale_id) VALUES ($p, $x)", ("$p", id), ("$x", pid));
    }

    /// <summary>Quel che serve al servizio dei moduli: direttore, incaricato, dichiarante del verbale e mezzi.</summary>
    public static object PerModuli(SqliteConnection c, string praticaId, Dictionary<string, object?> pratica)
    {
        // Null when the field is empty or the person is missing or deleted.
        object? Scheda(string campo) => Persona(c, pratica.GetValueOrDefault(campo)) is { } p ? new
        {
            cognome_nome = $"{p["cognome"]} {p["nome"]}".Trim(),
            qualifica = p["qualifica"], luogo_nascita = p["luogo_nascita"], data_nascita = p["data_nascita"],
            attestato_ente = p["attestato_ente"], attestato_data = p["attestato_data"],
        } : null;
        // Gives both the raw vehicle rows and the joined text line.
        return new
        {
            direttore = Scheda("direttore_id"),
            incaricato = Scheda("istanza_incaricato_id"),
            dichiarante_verbale = Scheda("verbale_dichiarante_id"),
            mezzi = Righe(c, "SELECT m.tipo, m.targa, m.marca_modello, m.autorizzazione FROM mezzi m JOIN pratica_mezzi pm ON pm.mezzo_id = m.id WHERE pm.pratica_id = $p AND m.deleted = 0", ("$p", praticaId)),
            mezzi_testo = Linea(c, praticaId),
        };
    }
}
