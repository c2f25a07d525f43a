/*
 * Serves the HTTP endpoints for case records (pratiche) kept in a SQLite table: a filtered and
 * searchable list, reading one record, creating, partially updating and soft-deleting. Every
 * handler opens its own connection through Database.Apri. Reads go through Leggi and Riga, which
 * turn a row into a dictionary keyed by column name, and Arricchisci then adds computed keys such
 * as age, missing items, room, signature count and photo count. Create and update both pass the
 * JSON body through Valida, which keeps only the listed fields, normalizes them and collects
 * errors per field; the handlers write only when no error was collected. Each write runs in one
 * transaction together with the Personale calls and a Database.InCoda entry.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

public static class Pratiche
{
    // Tutti i campi modificabili: li leggiamo qui per poter validare (i valori ammessi,
    // le date) e per costruire una UPDATE dinamica (solo i campi inviati).
    public static readonly string[] CampiModificabili =
    {
        "stato", "cognome", "nome", "sesso", "detto",
        "data_nascita", "luogo_nascita", "provincia_nascita", "codice_fiscale",
        "stato_civile", "coniuge",
        "residenza_indirizzo", "residenza_comune", "residenza_provincia", "residenza_cap",
        "data_decesso", "ora_decesso", "luogo_decesso", "comune_decesso", "provincia_decesso",
        "funerale_data", "funerale_ora", "rito", "sepoltura",
        "partenza_tipo", "partenza_luogo", "chiesa", "destinazione", "orari_visita",
        "annuncio", "note",
        "padre", "madre", "professione", "medico", "documento_tipo", "documento_numero",
        "documento_rilascio", "documento_data",
        "dichiarante_cognome", "dichiarante_nome", "dichiarante_parentela",
        "dichiarante_data_nascita", "dichiarante_luogo_nascita", "dichiarante_provincia_nascita",
        "dichiarante_codice_fiscale",
        "dichiarante_residenza_indirizzo", "dichiarante_residenza_comune",
        "dichiarante_residenza_provincia", "dichiarante_residenza_cap",
        "dichiarante_telefono", "dichiarante_email",
        "dichiarante_documento_tipo", "dichiarante_documento_numero",
        "dichiarante_documento_rilascio", "dichiarante_documento_data",
        "dichiarante_residenza_cap",
        "direttore_id", "verbale_dichiarante_id", "istanza_incaricato_id",
        "trasporto_inizio", "autorizzazione_data", "autorizzazione_comune",
        "numero_funerale", "numero_certificati", "fuori_sede"
    };

    // Per questi campi accettiamo solo valori chiusi: l'app mostra i pulsanti, ma il
    // controllo vale anche per chi chiama l'API.
    private static readonly Dictionary<string, string[]> ValoriAmmessi = new()
    {
        ["stato"] = new[] { "aperta", "conclusa", "annullata" },
        ["sesso"] = new[] { "F", "M" },
        ["rito"] = new[] { "religioso", "civile" },
        ["sepoltura"] = new[] { "inumazione", "tumulazione", "cremazione" },
        ["partenza_tipo"] = new[] { "casa_funeraria", "abitazione", "ospedale", "chiesa" },
        ["fuori_sede"] = new[] { "0", "1" }
    };

    /// <summary>
    /// Fields that must be calendar dates in yyyy-MM-dd form. TryData parses them exactly, so a
    /// value with slashes or with a time part is reported as "Data non valida".
    /// </summary>
    private static readonly string[] CampiData =
    {
        "data_nascita", "data_decesso", "funerale_data",
        "documento_data", "dichiarante_data_nascita", "dichiarante_documento_data",
        "autorizzazione_data"
    };

    /// <summary>
    /// Fields that must be 24-hour times in HH:mm form, checked with TimeOnly.TryParseExact: 14:30
    /// passes and 14.30 fails.
    /// </summary>
    private static readonly string[] CampiOra = { "ora_decesso", "funerale_ora" };

    // Lunghezza massima di qualunque testo.
    private const int LunghezzaMassima = 2000;

    /// <summary>
    /// All five routes capture the same Database instance. The id comes from the URL segment, while
    /// q and filtro for the list come from the query string.
    /// </summary>
    public static void Registra(WebApplication app, Database db)
    {
        app.MapGet("/api/pratiche", (string? q, string? filtro) => Elenco(db, q, filtro));

        app.MapGet("/api/pratiche/{id}", (string id) =>
        {
            // The connection stays open until the handler returns because Arricchisci runs further
            // queries on it.
            using var c = db.Apri();
            var p = Leggi(c, id);
            // Leggi returns null both for an unknown id and for a soft-deleted one, so both cases
            // answer 404.
            return p == null
                ? Results.NotFound(Errore("Pratica non trovata"))
                : Results.Ok(Arricchisci(c, p));
        });

        app.MapPost("/api/pratiche", (JsonElement corpo) => Crea(db, corpo));
        app.MapPut("/api/pratiche/{id}", (string id, JsonElement corpo) => Aggiorna(db, id, corpo));
        app.MapDelete("/api/pratiche/{id}", (string id) => Elimina(db, id));
    }

    /// <summary>
    /// Shared error shape. campi is never null, so a client can always read per-field messages,
    /// even when only a general message is given.
    /// </summary>
    public static object Errore(string messaggio, Dictionary<string, string>? campi = null) =>
        new { errore = messaggio, campi = campi ?? new Dictionary<string, string>() };

    // ---------------------------------------------------------------------
    // Elenco con filtri e ricerca.
    // ---------------------------------------------------------------------

    private static IResult Elenco(Database db, string? q, string? filtro)
    {
        // The WHERE clause is built as a list of fragments joined with AND. The first fragment
        // always excludes soft-deleted rows, and user input reaches the command only as bound
        // parameters.
        using var c = db.Apri();

        var sql = new List<string> { "deleted = 0" };
        using var cmd = c.CreateCommand();

        // A missing or unknown filtro falls to the default branch, which shows only open cases.
        switch (filtro)
        {
            case "concluse":
                sql.Add("stato = 'conclusa'");
                break;
            case "settimana":
                // Funerali da sette giorni prima a sette giorni dopo oggi, escluse le annullate.
                sql.Add("stato != 'annullata' AND funerale_data BETWEEN $da AND $a");
                // Valida admits only yyyy-MM-dd text for funerale_data, so BETWEEN compares
                // strings that sort the same way as the dates. Both ends are included, which gives
                // a fifteen-day window.
                cmd.Parameters.AddWithValue("$da", DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("$a", DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"));
                break;
            case "tutte":
                // né stato né tempo
                break;
            default: // "in_corso"
                sql.Add("stato = 'aperta'");
                break;
        }

        // The term is trimmed and wrapped in %. Both name orders are concatenated, so a query
        // typed as surname then name, or as name then surname, finds the row. The case number is
        // searched as well.
        if (!string.IsNullOrWhiteSpace(q))
        {
            sql.Add("(cognome LIKE $q OR nome LIKE $q OR (cognome || ' ' || nome) LIKE $q OR " +
                    "(nome || ' ' || cognome) LIKE $q OR numero LIKE $q)");
            cmd.Parameters.AddWithValue("$q", "%" + q.Trim() + "%");
        }

        // Rows without a funeral date sort first because the CASE gives them 0. The rest follow by
        // funeral date ascending, and ties show the newest created first. At most 500 rows are
        // returned.
        cmd.CommandText = "SELECT * FROM pratiche WHERE " + string.Join(" AND ", sql) +
                          "\nORDER BY CASE WHEN funerale_data IS NULL THEN 0 ELSE 1 END, " +
                          "funerale_data, created_at DESC\nLIMIT 500";

        var righe = new List<Dictionary<string, object?>>();
        using (var r = cmd.ExecuteReader()) while (r.Read()) righe.Add(Riga(r));

        // Contatori per i filtri, sempre calcolati su tutte le pratiche non eliminate.
        var conta = new Dictionary<string, long>();
        // The counters ignore filtro and q, so the same totals come back whichever list is shown.
        using (var cc = c.CreateCommand())
        {
            cc.CommandText = """
                SELECT
                  SUM(CASE WHEN stato = 'aperta' THEN 1 ELSE 0 END),
                  SUM(CASE WHEN stato = 'conclusa' THEN 1 ELSE 0 END),
                  COUNT(*)
                FROM pratiche WHERE deleted = 0
                """;
            using var r = cc.ExecuteReader();
            r.Read();
            // SUM over zero rows is NULL, hence the IsDBNull checks. COUNT(*) always yields a
            // number, so archivio needs no check.
            conta["in_corso"] = r.IsDBNull(0) ? 0 : r.GetInt64(0);
            conta["concluse"] = r.IsDBNull(1) ? 0 : r.GetInt64(1);
            conta["archivio"] = r.GetInt64(2);
        }

        // Each listed row is enriched with its own queries on the same connection, so a full page
        // issues several queries for every row.
        return Results.Ok(new { pratiche = righe.Select(p => Arricchisci(c, p)).ToList(), conta });
    }

    // ---------------------------------------------------------------------

    public static Dictionary<string, object?>? Leggi(SqliteConnection c, string id)
    {
        // Returns one non-deleted case as a column dictionary, or null when there is none; callers
        // turn the null into a 404.
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM pratiche WHERE id = $id AND deleted = 0";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Riga(r) : null;
    }

    /// <summary>
    /// Copies every column of the current row under its column name and turns database NULL into C#
    /// null. The result serializes straight to JSON and also serves as the stored-row fallback in
    /// Valida.
    /// </summary>
    private static Dictionary<string, object?> Riga(SqliteDataReader r)
    {
        var d = new Dictionary<string, object?>();
        for (var i = 0; i < r.FieldCount; i++)
            d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
        return d;
    }

    /// <summary>
    /// Adds computed keys to the dictionary it is given and returns that same instance. It needs a
    /// full row: the indexers throw if keys such as id, data_nascita or foto_principale are absent.
    /// </summary>
    private static Dictionary<string, object?> Arricchisci(SqliteConnection c, Dictionary<string, object?> p)
    {
        p["eta"] = Eta(p["data_nascita"] as string, p["data_decesso"] as string);
        // Only a string file name yields a URL; null leaves foto_url null.
        p["foto_url"] = p["foto_principale"] is string f ? "/media/foto/" + f : null;
        p["mancanti"] = Mancanti(p);

        // SalaDellaPratica returns a pair or null. The ?. operator makes both sala_id and sala
        // null when no room is linked.
        var sala = Sale.SalaDellaPratica(c, (string)p["id"]!);
        p["sala_id"] = sala?.Item1;
        p["firme_totali"] = LibroFirme.Conta(c, (string)p["id"]!);
        p["sala"] = sala?.Item2;

        // Personale: direttore e mezzi riassunti come testo.
        var (direttore, mezzi) = Personale.Riassunto(c, (string)p["id"]!, p.GetValueOrDefault("direttore_id") as string);
        p["direttore"] = direttore;
        p["mezzi_testo"] = mezzi;

        using var cd = c.CreateCommand();
        cd.CommandText = "SELECT COUNT(*) FROM foto WHERE pratica_id = $id AND deleted = 0";
        cd.Parameters.AddWithValue("$id", p["id"]!);
        // Counts only photos not marked deleted. COUNT(*) always returns a value, so the cast
        // after the null-forgiving operator holds.
        p["foto_totali"] = (long)cd.ExecuteScalar()!;
        return p;
    }

    // Età in anni compiuti alla data di decesso (o a oggi).
    public static int? Eta(string? nascita, string? decesso)
    {
        // Example: a person born on 15 June who dies on 14 June seventy years later gets 70 from
        // the year difference. The birthday in that year falls after the death, so the result is
        // 69. Without a valid death date today is used. An unparsable birth date, or a result
        // outside 0 to 129, gives null.
        if (!TryData(nascita, out var n)) return null;
        var riferimento = TryData(decesso, out var d) ? d : DateTime.Today;
        var anni = riferimento.Year - n.Year;
        if (riferimento < n.AddYears(anni)) anni--;
        return anni is < 0 or >= 130 ? null : anni;
    }

    /// <summary>
    /// Lists, as Italian labels, the items the case still needs; an empty list means all five
    /// checks passed. The photo counts as missing only when it is null, while the other four also
    /// count when blank.
    /// </summary>
    public static List<string> Mancanti(Dictionary<string, object?> p)
    {
        var m = new List<string>();
        if (p["foto_principale"] == null) m.Add("Foto del defunto");
        if (Vuoto(p["data_decesso"])) m.Add("Data del decesso");
        if (Vuoto(p["funerale_data"])) m.Add("Data del funerale");
        if (Vuoto(p["funerale_ora"])) m.Add("Ora del funerale");
        if (Vuoto(p["chiesa"])) m.Add("Chiesa o luogo della cerimonia");
        return m;
    }

    /// <summary>
    /// Any value that is not null and not a string counts as filled.
    /// </summary>
    private static bool Vuoto(object? v) => v is null || v is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Exact yyyy-MM-dd with the invariant culture. Null or any other shape returns false instead
    /// of throwing.
    /// </summary>
    private static bool TryData(string? s, out DateTime d) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    // ---------------------------------------------------------------------
    // Validazione. Stessa logica usata per la creazione e per l'aggiornamento: si valutano
    // solo i campi presenti nel JSON, quindi un PUT parziale non si scontra mai con campi
    // assenti ma solo con quelli inviati. Restituisce i valori già normalizzati.
    // ---------------------------------------------------------------------

    public static (Dictionary<string, object?> valori, Dictionary<string, string> errori) Valida(
        JsonElement corpo, Dictionary<string, object?>? esistente)
    {
        // v collects the normalized values to write and e the messages by field name; callers
        // write only when e is empty.
        var v = new Dictionary<string, object?>();
        var e = new Dictionary<string, string>();

        // A body that is not an object (an array, string or null) yields only the general "_"
        // error and no values.
        if (corpo.ValueKind != JsonValueKind.Object)
        {
            e["_"] = "Dati non validi";
            return (v, e);
        }

        foreach (var p in corpo.EnumerateObject())
        {
            // Unknown keys are dropped silently, so only names from CampiModificabili can end up
            // in v.
            if (!CampiModificabili.Contains(p.Name)) continue; // campi sconosciuti: ignorati
            // JSON numbers keep their raw text, so fuori_sede sent as 1 becomes "1" and passes its
            // allowed list. Booleans, arrays, objects and JSON null all become null.
            var testo = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.Number => p.Value.GetRawText(),
                _ => null
            };
            // Blank text also becomes null, so an empty string clears the field instead of being
            // skipped.
            testo = string.IsNullOrWhiteSpace(testo) ? null : testo.Trim();
            if (testo != null && testo.Length > LunghezzaMassima)
                e[p.Name] = "Testo troppo lungo";
            else
                v[p.Name] = testo;
        }

        // Obbligatori.
        if (string.IsNullOrEmpty(Stringa("cognome"))) e["cognome"] = "Scrivi il cognome";
        // Stringa looks in v first and then in the stored row. A PUT that omits cognome and nome
        // therefore passes, while one that sends them blank fails, because v holds null for them.
        if (string.IsNullOrEmpty(Stringa("nome"))) e["nome"] = "Scrivi il nome";

        // Only string values are checked, so a field cleared to null is accepted even when it has
        // a closed list of values.
        foreach (var (campo, ammessi) in ValoriAmmessi)
            if (v.TryGetValue(campo, out var valore) && valore is string s && !ammessi.Contains(s))
                e[campo] = "Valore non previsto";

        foreach (var campo in CampiData)
            if (v.TryGetValue(campo, out var val) && val is string ds && !TryData(ds, out _))
                e[campo] = "Data non valida";

        foreach (var campo in CampiOra)
            if (v.TryGetValue(campo, out var val) && val is string os
                && !TimeOnly.TryParseExact(os, "HH:mm", CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out _))
                e[campo] = "Ora non valida (hh:mm)";

        // Input is accepted with or without seconds and rewritten to minute precision: a value
        // ending in T08:30:15 becomes one ending in T08:30.
        if (v.TryGetValue("trasporto_inizio", out var ti) && ti is string tis)
        {
            if (DateTime.TryParseExact(tis, new[] { "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss" },
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                v["trasporto_inizio"] = dt.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
            else
                e["trasporto_inizio"] = "Data e ora non valide";
        }

        // numero_certificati keeps its text form in v. "12" passes, while "-1", "100" and "2.5"
        // are rejected.
        if (v.TryGetValue("numero_certificati", out var nr) && nr is string nrs
            && (!int.TryParse(nrs, out var nri) || nri < 0 || nri > 99))
            e["numero_certificati"] = "Numero da 0 a 99";

        foreach (var campo in new[] { "residenza_cap", "dichiarante_residenza_cap" })
            if (v.TryGetValue(campo, out var cap) && cap is string sc
                && (sc.Length != 5 || !sc.All(char.IsDigit)))
                e[campo] = "Il CAP ha 5 cifre";

        // Codice fiscale: 16 caratteri alfanumerici, più il controllo di coerenza
        // del carattere di verifica.
        if (v.TryGetValue("codice_fiscale", out var cfv) && cfv is string cfs)
        {
            // Upper-casing and removing spaces come before the checks, so lowercase input with
            // spaces can pass. The cleaned value replaces the input only when both checks succeed;
            // otherwise the field gets an error.
            cfs = cfs.ToUpperInvariant().Replace(" ", "");
            if (cfs.Length != 16 || !cfs.All(char.IsLetterOrDigit))
                e["codice_fiscale"] = "Il codice fiscale ha 16 caratteri";
            else if (!CodiceFiscale.Valido(cfs))
                e["codice_fiscale"] = "Codice fiscale non valido: controlla le lettere";
            else v["codice_fiscale"] = cfs;
        }
        // Same rules as the codice_fiscale block above, applied to the declarant's code.
        if (v.TryGetValue("dichiarante_codice_fiscale", out var dcf) && dcf is string dcfs)
        {
            dcfs = dcfs.ToUpperInvariant().Replace(" ", "");
            if (dcfs.Length != 16 || !dcfs.All(char.IsLetterOrDigit))
                e["dichiarante_codice_fiscale"] = "Il codice fiscale ha 16 caratteri";
            else if (!CodiceFiscale.Valido(dcfs))
                e["dichiarante_codice_fiscale"] = "Codice fiscale non valido: controlla le lettere";
            else v["dichiarante_codice_fiscale"] = dcfs;
        }

        // Email del dichiarante: se c'è deve contenere una chiocciola e nessuno spazio.
        if (v.TryGetValue("dichiarante_email", out var dem) && dem is string dems
            && (!dems.Contains('@') || dems.Contains(' ')))
            e["dichiarante_email"] = "Email non valida";

        // Sigle di provincia: due lettere, EE per l'estero.
        foreach (var campo in new[] { "provincia_nascita", "provincia_decesso",
                                      "residenza_provincia", "dichiarante_provincia_nascita", "dichiarante_residenza_provincia" })
            if (v.TryGetValue(campo, out var prv) && prv is string sp)
            {
                // After upper-casing, only A to Z are allowed, so "ee" is stored as EE while
                // digits or accented letters fail.
                sp = sp.ToUpperInvariant();
                if (sp.Length != 2 || !sp.All(c => c >= 'A' && c <= 'Z'))
                    e[campo] = "Sigla di 2 lettere (EE per l'estero)";
                else v[campo] = sp;
            }

        // The cross-field checks skip any field that already has an error. They draw absent values
        // from the stored row, so a PUT that changes only data_decesso is still compared with the
        // stored birth date.
        if (!e.ContainsKey("data_nascita") && !e.ContainsKey("data_decesso")
            && TryData(Stringa("data_nascita"), out var nasc)
            && TryData(Stringa("data_decesso"), out var mort)
            && mort < nasc)
            e["data_decesso"] = "La data del decesso è prima della nascita";

        // Compared with the server's local date, so a death dated today passes.
        if (!e.ContainsKey("data_decesso") && TryData(Stringa("data_decesso"), out var morte)
            && morte > DateTime.Today)
            e["data_decesso"] = "La data del decesso è nel futuro";

        // A funeral on the day of death passes; only an earlier date is rejected.
        if (!e.ContainsKey("funerale_data") && TryData(Stringa("funerale_data"), out var fun)
            && TryData(Stringa("data_decesso"), out var decesso) && fun < decesso)
            e["funerale_data"] = "Il funerale è prima del decesso";

        return (v, e);

        // If the key was sent, returns that value even when it is null; otherwise returns the
        // stored one. On creation esistente is null, so absent fields read as null.
        string? Stringa(string campo)
        {
            if (v.TryGetValue(campo, out var val)) return val as string;
            return esistente?.GetValueOrDefault(campo) as string;
        }
    }

    // ---------------------------------------------------------------------

    private static IResult Crea(Database db, JsonElement corpo)
    {
        // CreaDa handles validation and the insert. On success the new row is read again on a new
        // connection and returned as 201 with its location.
        var (id, errori) = CreaDa(db, corpo);
        if (id == null) return Results.BadRequest(Errore("Controlla i campi segnati", errori));

        using var c = db.Apri();
        var creata = Arricchisci(c, Leggi(c, id)!);
        return Results.Created("/api/pratiche/" + id, creata);
    }

    // ---------------------------------------------------------------------
    // Crea una pratica da un corpo JSON. Ritorna l'id se riuscita, oppure gli errori
    // per campo.
    // ---------------------------------------------------------------------
    internal static (string? id, Dictionary<string, string> errori) CreaDa(Database db, JsonElement corpo)
    {
        // Validation runs with no stored row, so cognome and nome must be in the body itself.
        var (v, e) = Valida(corpo, null);
        if (e.Count > 0) return (null, e);

        using var c = db.Apri();
        using var tx = c.BeginTransaction();

        // The id is a new GUID string. The year in numero is the server's current year, not any
        // date from the body.
        var id = Guid.NewGuid().ToString();
        var adesso = Database.Adesso();
        var anno = DateTime.Today.Year;

        long progressivo;
        using (var cn = c.CreateCommand())
        {
            cn.Transaction = tx;
            // The sequence number is the count of rows already in this year plus one, read inside
            // the transaction; soft-deleted rows stay in the table and still count. Example: 41
            // rows gives 42 and a numero ending in /042. The 000 format pads to three digits, but
            // a count of 999 still gives 1000.
            cn.CommandText = "SELECT COUNT(*) FROM pratiche WHERE anno = $a";
            cn.Parameters.AddWithValue("$a", anno);
            progressivo = (long)cn.ExecuteScalar()! + 1;
        }

        // TryAdd sets aperta only when the body sent no stato key at all.
        v.TryAdd("stato", "aperta");
        v["id"] = id;
        v["numero"] = $"{anno}/{progressivo:000}";
        v["anno"] = anno;
        v["created_at"] = adesso;
        v["updated_at"] = adesso;

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Column names and parameter names come from the same keys: the validated field names
            // plus those set just above. Null values are bound as DBNull, so they store SQL NULL.
            var colonne = v.Keys.ToList();
            cmd.CommandText = $"INSERT INTO pratiche ({string.Join(", ", colonne)}) " +
                              $"VALUES ({string.Join(", ", colonne.Select(k => "$" + k))})";
            foreach (var k in colonne) cmd.Parameters.AddWithValue("$" + k, v[k] ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // Assegna il personale predefinito alla nuova pratica.
        Personale.AssegnaPredefiniti(c, tx, id, v);
        // Personale.AssegnaPredefiniti and InCoda receive the same transaction, and Commit comes
        // last. An exception before it disposes the transaction uncommitted, which rolls back the
        // insert.
        Database.InCoda(c, tx, "pratica", id, "crea");
        tx.Commit();
        return (id, e);
    }

    /// <summary>
    /// Partial update: only fields present in the body are written, and they are validated together
    /// with the stored row.
    /// </summary>
    internal static IResult Aggiorna(Database db, string id, JsonElement corpo)
    {
        using var c = db.Apri();
        var esistente = Leggi(c, id);
        if (esistente == null) return Results.NotFound(Errore("Pratica non trovata"));

        var (v, e) = Valida(corpo, esistente);

        // Prima di scrivere si controllano i ruoli del personale indicati nel corpo.
        Personale.ControllaRuoli(c, v, e);
        // Errors from Valida and from the role check come back together in one 400 response.
        if (e.Count > 0) return Results.BadRequest(Errore("Controlla i campi segnati", e));
        // A body with no known fields writes nothing and leaves updated_at alone, because
        // updated_at is added only after this check.
        if (v.Count == 0) return Results.Ok(Arricchisci(c, esistente));

        using var tx = c.BeginTransaction();
        v["updated_at"] = Database.Adesso();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // SET lists exactly the keys in v, so columns left out of the body keep their stored
            // values.
            cmd.CommandText = "UPDATE pratiche SET " +
                              string.Join(", ", v.Keys.Select(k => $"{k} = $" + k)) + " WHERE id = $id";
            foreach (var (k, val) in v) cmd.Parameters.AddWithValue("$" + k, val ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // I ruoli del personale nominati nel corpo vengono registrati sulla pratica.
        Personale.AggiungiRuoli(c, tx, id, v);
        Database.InCoda(c, tx, "pratica", id, "aggiorna");
        tx.Commit();
        // The row is read again after commit, so the response shows what the database now holds,
        // with the computed fields added.
        return Results.Ok(Arricchisci(c, Leggi(c, id)!));
    }

    /// <summary>
    /// Soft delete: the row stays in the table with deleted = 1, which Leggi, Elenco and the
    /// counters filter out. A second delete of the same id therefore answers 404.
    /// </summary>
    private static IResult Elimina(Database db, string id)
    {
        using var c = db.Apri();
        if (Leggi(c, id) == null) return Results.NotFound(Errore("Pratica non trovata"));
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE pratiche SET deleted = 1, updated_at = $t WHERE id = $id";
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        // The InCoda entry shares the transaction with the flag change, so both commit together.
        Database.InCoda(c, tx, "pratica", id, "elimina");
        tx.Commit();
        return Results.NoContent();
    }
}
