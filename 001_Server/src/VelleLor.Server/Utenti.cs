/*
 * Controls access to the app. It stores users with a salted PIN hash, a role and area permissions,
 * and runs a PIN login that issues a cookie token mapped in memory to a user id. UsaControllo
 * resolves that cookie on every request and rereads the users table each time, so deactivating or
 * deleting a user takes effect on the next request. Protection starts only once at least one
 * active user exists; until then every path passes, and NonAmministratore lets user management
 * through as well. Saves and deletes run in a transaction that also queues the change through
 * Database.InCoda.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

/// <summary>
/// La porta d'accesso dell'applicazione: gli utenti dell'agenzia con il loro PIN, il ruolo e le aree
/// che possono toccare. Finché non c'è un utente attivo tutto resta aperto come prima.
/// </summary>
public static class Utenti
{
    /// <summary>
    /// Also used as the HttpContext.Items key for the signed-in user.
    /// </summary>
    public const string Cookie = "studio_utente";

    /// <summary>
    /// permessi holds area keys split from a comma-separated column.
    /// </summary>
    public sealed record Utente(string id, string nome, string ruolo, string[] permessi, bool attivo);

    /// <summary>Le aree dei permessi, con le parole dei messaggi ("… non ha il permesso per le foto").</summary>
    private static readonly Dictionary<string, string> Aree = new()
    {
        ["pratiche"] = "le pratiche", ["foto"] = "le foto", ["documenti"] = "i documenti",
    };
    /// <summary>
    /// Accepted by Salva; "operatore" is the default for a new user.
    /// </summary>
    private static readonly string[] Ruoli = { "amministratore", "operatore" };

    // Le sessioni aperte: cookie → utente (in memoria: a ogni avvio si entra di nuovo)
    private static readonly ConcurrentDictionary<string, string> Sessioni = new();
    // I PIN sbagliati di fila per utente: dopo cinque si aspetta (un PIN di 4 cifre si indovinerebbe presto)
    private static readonly ConcurrentDictionary<string, (int volte, DateTime fino)> Sbagliati = new();

    /// <summary>
    /// An unknown area comes back unchanged, so "foto" gives "le foto" and "x" gives "x".
    /// </summary>
    public static string NomeArea(string area) => Aree.GetValueOrDefault(area, area);

    /// <summary>
    /// An inactive user never passes, an administrator always does, and anyone else passes only for
    /// listed areas.
    /// </summary>
    public static bool Puo(Utente u, string area) =>
        u.attivo && (u.ruolo == "amministratore" || u.permessi.Contains(area));

    /// <summary>
    /// Includes inactive users. NULL permessi becomes an empty array, and attivo is true only for
    /// 1.
    /// </summary>
    public static List<Utente> Tutti(Database db)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, nome, ruolo, permessi, attivo FROM utenti WHERE deleted = 0 ORDER BY nome";
        var lista = new List<Utente>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new Utente(r.GetString(0), r.GetString(1), r.GetString(2),
                (r.IsDBNull(3) ? "" : r.GetString(3)).Split(',', StringSplitOptions.RemoveEmptyEntries), r.GetInt64(4) == 1));
        return lista;
    }

    /// <summary>Si entra con il PIN appena esiste un utente attivo.</summary>
    public static bool Richiesto(Database db) => Tutti(db).Any(u => u.attivo);

    /// <summary>Il nome di chi è entrato, per le etichette del registro; vuoto se nessuno.</summary>
    public static string NomePerRegistro(HttpContext ctx) => (ctx.Items[Cookie] as Utente)?.nome ?? "";

    /// <summary>
    /// The token must be in Sessioni, and the user it maps to must still be active and not deleted.
    /// </summary>
    private static Utente? Corrente(Database db, HttpContext ctx) =>
        ctx.Request.Cookies.TryGetValue(Cookie, out var t) && t is not null && Sessioni.TryGetValue(t, out var id)
            ? Tutti(db).FirstOrDefault(u => u.id == id && u.attivo) : null;

    // Restano aperti: la schermata d'avvio, la licenza, l'aiuto e l'abbinamento degli schermi.
    private static bool Libera(string p) => p == "/api/stato" || p.StartsWith("/api/accesso") || p.StartsWith("/api/licenza")
        || p.StartsWith("/api/prova") || p.StartsWith("/api/guida") || p == "/api/aggiornamento" || p == "/api/schermi/abbina";

    // come le rotte, senza badare a maiuscole e minuscole
    private static bool DaProteggere(string p) => p.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
        || p.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase)
        || p.StartsWith("/grafica/", StringComparison.OrdinalIgnoreCase) || p.StartsWith("/media/", StringComparison.OrdinalIgnoreCase);

    public static void UsaControllo(WebApplication app, Database db)
    {
        app.Use(async (ctx, next) =>
        {
            // Stored even on open paths, so NomePerRegistro sees the user there too.
            var u = Corrente(db, ctx);
            if (u is not null) ctx.Items[Cookie] = u;
            var p = ctx.Request.Path.Value ?? "";
            // The request passes with a session, on a path outside /api/, /admin/, /grafica/ and
            // /media/, on an open path, while no user is active, or when
            // Schermi.SchermoDaRichiesta recognises the caller.
            if (u is not null || !DaProteggere(p) || Libera(p) || !Richiesto(db) || Schermi.SchermoDaRichiesta(db, ctx) is not null)
            {
                await next();
                return;
            }
            // Browser page loads are sent to "/" instead of getting JSON.
            if (HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Headers.Accept.ToString().Contains("text/html"))
            {
                ctx.Response.Redirect("/");
                return;
            }
            // Any other request gets 401 with the JSON error body.
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(Pratiche.Errore("Entra con il tuo utente e il PIN"));
        });
    }

    // ---------------- PIN ----------------

    private static string Impronta(string pin)
    {
        // A new 16-byte salt each time, stored as "salt:hash" in base64, so the same PIN never
        // gives the same stored value.
        var sale = RandomNumberGenerator.GetBytes(16);
        var h = Rfc2898DeriveBytes.Pbkdf2(pin, sale, 100_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(sale) + ":" + Convert.ToBase64String(h);
    }

    /// <summary>
    /// Recomputes the hash with the stored salt and the same 100,000 iterations. FixedTimeEquals
    /// takes the same time wherever the bytes differ. A value without exactly two parts returns
    /// false.
    /// </summary>
    private static bool PinGiusto(string pin, string impronta)
    {
        var parti = impronta.Split(':');
        if (parti.Length != 2) return false;
        var h = Rfc2898DeriveBytes.Pbkdf2(pin, Convert.FromBase64String(parti[0]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(h, Convert.FromBase64String(parti[1]));
    }

    // ---------------- rotte ----------------

    public static void Registra(WebApplication app, Database db)
    {
        // Everything the login screen needs: whether login is required, the current user or null,
        // and the active users' ids and names.
        app.MapGet("/api/accesso", (HttpContext ctx) =>
        {
            var u = Corrente(db, ctx);
            return Results.Ok(new
            {
                richiesto = Richiesto(db),
                utente = u,
                utenti = Tutti(db).Where(x => x.attivo).Select(x => new { x.id, x.nome }),
            });
        });

        app.MapPost("/api/accesso", (HttpContext ctx, JsonElement corpo) =>
        {
            // A missing or non-text id or pin becomes "".
            var id = Testo(corpo, "id") ?? "";
            var pin = Testo(corpo, "pin") ?? "";
            string? impronta;
            using (var c = db.Apri())
            using (var cmd = c.CreateCommand())
            {
                // Only active, non-deleted users yield a hash.
                cmd.CommandText = "SELECT pin_hash FROM utenti WHERE id = $id AND attivo = 1 AND deleted = 0";
                cmd.Parameters.AddWithValue("$id", id);
                impronta = cmd.ExecuteScalar() as string;
            }
            // Each wrong PIN moves the window to now + 5 minutes. Misses at 10:00, 10:01, 10:02,
            // 10:03 and 10:04 make five, so the user gets 429 until 10:09.
            if (Sbagliati.TryGetValue(id, out var s) && s.volte >= 5 && s.fino > DateTime.UtcNow)
                return Results.Json(Pratiche.Errore("Troppi tentativi: riprova tra qualche minuto"), statusCode: 429);
            if (impronta is null || !PinGiusto(pin, impronta))
            {
                // Unknown ids are not counted. A miss after the window has ended restarts the
                // count at 1.
                if (impronta is not null) Sbagliati.AddOrUpdate(id, (1, DateTime.UtcNow.AddMinutes(5)),
                    (_, v) => (v.fino > DateTime.UtcNow ? v.volte + 1 : 1, DateTime.UtcNow.AddMinutes(5)));
                return Results.Json(Pratiche.Errore("Utente o PIN non corretti"), statusCode: 401);
            }
            // A correct PIN clears the count.
            Sbagliati.TryRemove(id, out _);
            // 32 random bytes in URL-safe base64 without padding, 43 characters.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            Sessioni[token] = id;
            // HttpOnly keeps the token away from scripts. With no expiry set it lasts for the
            // browser session, and a server restart empties Sessioni anyway.
            ctx.Response.Cookies.Append(Cookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
            var u = Tutti(db).First(x => x.id == id);
            Licenza.Utente = u.nome;   // il server della licenza vuole sapere chi lavora
            return Results.Ok(new { utente = u });
        });

        app.MapPost("/api/accesso/esci", (HttpContext ctx) =>
        {
            if (ctx.Request.Cookies.TryGetValue(Cookie, out var t) && t is not null) Sessioni.TryRemove(t, out _);
            ctx.Response.Cookies.Delete(Cookie);
            // Cleared on any logout.
            Licenza.Utente = "";
            return Results.Ok(new { ok = true });
        });

        // Each route runs only when NonAmministratore returns null.
        app.MapGet("/api/utenti", (HttpContext ctx) => NonAmministratore(db, ctx) ?? Results.Ok(Tutti(db)));
        app.MapPost("/api/utenti", (HttpContext ctx, JsonElement corpo) => NonAmministratore(db, ctx) ?? Salva(db, null, corpo));
        app.MapPut("/api/utenti/{id}", (HttpContext ctx, string id, JsonElement corpo) => NonAmministratore(db, ctx) ?? Salva(db, id, corpo));
        app.MapDelete("/api/utenti/{id}", (HttpContext ctx, string id) => NonAmministratore(db, ctx) ?? Elimina(db, id));
    }

    // Una volta chiesto l'accesso, gli utenti li gestisce solo un amministratore; finché non ce n'è uno attivo,
    // chi è entrato (così si può sempre nominarne uno).
    private static IResult? NonAmministratore(Database db, HttpContext ctx) =>
        !Richiesto(db) || Corrente(db, ctx) is { } u
            && (u.ruolo == "amministratore" || !Tutti(db).Any(x => x.attivo && x.ruolo == "amministratore")) ? null
            : Results.Json(Pratiche.Errore("Solo un amministratore gestisce gli utenti"), statusCode: 403);

    /// <summary>
    /// Strings are trimmed and numbers keep their raw text, so PIN 1234 sent as a number becomes
    /// "1234". Anything else is null.
    /// </summary>
    private static string? Testo(JsonElement corpo, string k) =>
        corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty(k, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString()?.Trim(), JsonValueKind.Number => v.GetRawText(), _ => null }
            : null;

    /// <summary>
    /// Creates when id is null, otherwise updates. Fields absent from the body keep their stored
    /// values.
    /// </summary>
    private static IResult Salva(Database db, string? id, JsonElement corpo)
    {
        var esistente = id is null ? null : Tutti(db).FirstOrDefault(u => u.id == id);
        if (id is not null && esistente is null) return Results.NotFound(Pratiche.Errore("Utente non trovato"));

        var errori = new Dictionary<string, string>();
        var nome = Testo(corpo, "nome") ?? esistente?.nome;
        if (string.IsNullOrWhiteSpace(nome)) errori["nome"] = "Scrivi il nome";
        else if (nome.Length > 100) errori["nome"] = "Nome troppo lungo";
        var ruolo = Testo(corpo, "ruolo") ?? esistente?.ruolo ?? "operatore";
        if (!Ruoli.Contains(ruolo)) errori["ruolo"] = "Valore non previsto";
        // A permessi value that is not an array, or that holds non-string items, becomes "", which
        // fails as an unknown area.
        var permessi = esistente?.permessi ?? Array.Empty<string>();
        if (corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty("permessi", out var pv))
        {
            permessi = pv.ValueKind == JsonValueKind.Array
                ? pv.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").Distinct().ToArray()
                : new[] { "" };
            if (permessi.Any(a => !Aree.ContainsKey(a))) errori["permessi"] = "Area non prevista";
        }
        // Only JSON false deactivates. Any other value, even 0 or null, means active, and a new
        // user without the field is active.
        var attivo = corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty("attivo", out var av)
            ? av.ValueKind != JsonValueKind.False : esistente?.attivo ?? true;
        var pin = Testo(corpo, "pin");
        // The PIN is required on create. "0042" passes, while "123" and "12a4" are rejected.
        if (pin is null && id is null) errori["pin"] = "Scegli un PIN";
        else if (pin is not null && (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit))) errori["pin"] = "Il PIN ha da 4 a 8 cifre";
        if (errori.Count > 0) return Results.BadRequest(Pratiche.Errore("Controlla i campi segnati", errori));

        id ??= Guid.NewGuid().ToString();
        var ora = Database.Adesso();
        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = esistente is null
                ? "INSERT INTO utenti (id, nome, ruolo, permessi, pin_hash, attivo, created_at, updated_at) VALUES ($id, $n, $r, $p, $h, $a, $t, $t)"
                : "UPDATE utenti SET nome = $n, ruolo = $r, permessi = $p, pin_hash = COALESCE($h, pin_hash), attivo = $a, updated_at = $t WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$n", nome);
            cmd.Parameters.AddWithValue("$r", ruolo);
            cmd.Parameters.AddWithValue("$p", string.Join(',', permessi));
            // When no PIN is sent, COALESCE in the UPDATE keeps the stored hash.
            cmd.Parameters.AddWithValue("$h", pin is null ? DBNull.Value : Impronta(pin));
            cmd.Parameters.AddWithValue("$a", attivo ? 1 : 0);
            cmd.Parameters.AddWithValue("$t", ora);
            cmd.ExecuteNonQuery();
        }
        Database.InCoda(c, tx, "utente", id, "salva");
        tx.Commit();
        var salvato = Tutti(db).First(u => u.id == id);
        // The task is not awaited, so the response does not wait for it.
        _ = Casella.AggiornaUtente(db, salvato);
        return esistente is null ? Results.Created("/api/utenti/" + id, salvato) : Results.Ok(salvato);
    }

    /// <summary>
    /// Soft delete. Corrente stops accepting the user's tokens because Tutti skips deleted rows.
    /// </summary>
    private static IResult Elimina(Database db, string id)
    {
        using var c = db.Apri();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE utenti SET deleted = 1, updated_at = $t WHERE id = $id AND deleted = 0";
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() == 0) return Results.NotFound(Pratiche.Errore("Utente non trovato"));
        }
        Database.InCoda(c, tx, "utente", id, "elimina");
        tx.Commit();
        return Results.NoContent();
    }
}
