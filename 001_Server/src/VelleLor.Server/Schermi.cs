using Microsoft.Data.Sqlite;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelleLor.Server;

/// <summary>
/// Schermi connessi: display pubblici in sala, totem d'ingresso e tablet del libro firme, ognuno
/// abbinato con un codice a 6 cifre generato dal programma e poi memorizzato sul dispositivo.
/// Gli schermi usano il browser di serie dell'iPad o di un Windows/Android, quindi niente da installare.
/// </summary>
public static class Schermi
{
    public const string Cookie = "studio_schermo";

    // Codici validi 15 minuti e monouso; oltre questa soglia di tentativi falliti si prende tempo
    private static readonly TimeSpan DurataCodice = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Failed pairing times per IP, shared by all requests. Every access goes through a lock on
    /// this dictionary.
    /// </summary>
    private static readonly Dictionary<string, List<DateTime>> Tentativi = new();

    // ---------------- accessi ----------------

    // Tutto quel che serve a trasmetterne uno (la pagina, i font, il codice di abbinamento)
    private static bool Pubblico(PathString p) =>
        p == "/schermi" || p == "/schermi/" || p.StartsWithSegments("/schermi/index.html")
        || p.StartsWithSegments("/schermi/img") || p.StartsWithSegments("/schermi/schermi.css")
        || p.StartsWithSegments("/fonts") || p == "/api/schermi/abbina";

    // I dati e i media arrivano solo a chi ha un cookie (quindi a uno schermo abbinato): così non
    // basta indovinare un id di foto per sbirciare in rete locale
    private static bool PerSchermi(PathString p) =>
        p.StartsWithSegments("/schermi") || p == "/api/schermi/dati" || p.StartsWithSegments("/api/libro")
        || p.StartsWithSegments("/api/tablet-firma")
        || p == "/documenti/comune.js" || p.StartsWithSegments("/media/foto")
        || p.StartsWithSegments("/media/slide") || p == "/media/logo" || p == "/media/logo-tema";

    /// <summary>
    /// Limita quel che gli apparecchi in rete locale possono toccare: si può usare il programma dal
    /// computer che lo ospita e dagli schermi abbinati, non sfogliare gli archivi da un telefono.
    /// </summary>
    public static void UsaControlloAccessi(WebApplication app, Database db)
    {
        app.Use(async (ctx, next) =>
        {
            var ip = ctx.Connection.RemoteIpAddress;
            // A null remote address is let through just like loopback.
            if (ip == null || IPAddress.IsLoopback(ip)) { await next(); return; }  // computer che ospita lo studio

            var p = ctx.Request.Path;
            // This must be checked before PerSchermi. "/schermi/index.html" matches both, and an
            // unpaired screen would otherwise be redirected to the same page again and again.
            if (Pubblico(p)) { await next(); return; }   // sempre: serve anche per collegare uno schermo
            if (PerSchermi(p))
            {
                if (SchermoDaRichiesta(db, ctx) != null) { await next(); return; }
                // Unpaired screens get a redirect for pages and a JSON 401 for data. Other screen
                // paths fall through to the 403 below.
                if (p.StartsWithSegments("/schermi")) { ctx.Response.Redirect("/schermi/index.html"); return; }
                if (p == "/api/schermi/dati")
                {
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsJsonAsync(Pratiche.Errore("Schermo non abbinato"));
                    return;
                }
            }
            // Every remote path that is not listed ends here, including the management API.
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsync("Accesso riservato agli schermi abbinati.");
        });
    }

    public static void Registra(WebApplication app, Database db, int porta)
    {
        app.MapGet("/schermi", () => Results.Redirect("/schermi/index.html"));

        // ---------- dal programma, chi può gestire ----------
        app.MapGet("/api/schermi", () => Results.Ok(new
        {
            schermi = Elenco(db),
            indirizzi = Indirizzi(porta),
        }));
        // Genera un codice nuovo da digitare sullo schermo; vale 15 minuti e si usa una volta sola
        app.MapPost("/api/schermi/codice", (JsonElement corpo) => NuovoCodice(db, corpo));
        app.MapPut("/api/schermi/{id}", (string id, JsonElement corpo) => Modifica(db, id, corpo));
        app.MapDelete("/api/schermi/{id}", (string id) => Revoca(db, id));

        // ---------- dallo schermo ----------
        app.MapPost("/api/schermi/abbina", (HttpContext ctx, JsonElement corpo) => Abbina(db, ctx, corpo));
        app.MapGet("/api/schermi/dati", (HttpContext ctx, string? tipo, string? sala) => Dati(db, ctx, tipo, sala));
    }

    // Un cookie di 256 bit non si indovina con un tentativo per volta: nel database se ne tiene solo l'hash
    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    public sealed record Schermo(string id, string nome, string tipo, string? sala_id);

    /// <summary>Lo schermo a cui appartiene il cookie ricevuto, aggiornando quando ha dato un segno di vita.</summary>
    public static Schermo? SchermoDaRichiesta(Database db, HttpContext ctx)
    {
        // A real token is 43 characters (32 bytes in unpadded base64url). Anything over 200
        // characters is refused before hashing.
        if (!ctx.Request.Cookies.TryGetValue(Cookie, out var token) || string.IsNullOrEmpty(token) || token.Length > 200)
            return null;
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        // Revoked screens stop matching immediately, even though their cookie remains in the
        // browser.
        cmd.CommandText = "SELECT id, nome, tipo, sala_id FROM schermi WHERE token_hash = $h AND revocato = 0";
        cmd.Parameters.AddWithValue("$h", Hash(token));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var scr = new Schermo(r.GetString(0), r.GetString(1), r.GetString(2),
            r.IsDBNull(3) ? null : r.GetString(3));
        // Every authenticated request stamps the time and IP. Elenco uses that time to decide
        // "collegato".
        using var up = c.CreateCommand();
        up.CommandText = "UPDATE schermi SET ultimo_contatto = $t, ip = $ip WHERE id = $id";
        up.Parameters.AddWithValue("$t", Database.Adesso());
        up.Parameters.AddWithValue("$ip", ctx.Connection.RemoteIpAddress?.ToString() ?? "");
        up.Parameters.AddWithValue("$id", scr.id);
        up.ExecuteNonQuery();
        return scr;
    }

    /// <summary>
    /// Gli indirizzi IPv4 che uno schermo può usare per raggiungere il programma, solo i primi due
    /// in ordine di preferenza.
    /// L'ordine è: 192.168 (la rete di casa/sala) → 10.x → 172.x → gli altri.
    /// </summary>
    public static List<string> Indirizzi(int porta)
    {
        // The ranking matches text after "//", so "172." takes any 172.x address.
        static int Priorita(string u) =>
            u.Contains("//192.168.") ? 0 :
            u.Contains("//10.") ? 1 :
            u.Contains("//172.") ? 2 : 3;
        var nomi = new List<string>();
        try
        {
            foreach (var interfaccia in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (interfaccia.OperationalStatus != OperationalStatus.Up) continue;   // niente Wi-Fi spente
                if (interfaccia.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var a in interfaccia.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are offered.
                    if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(a.Address)) continue;
                    nomi.Add($"http://{a.Address}:{porta}/schermi");
                }
            }
        }
        catch (NetworkInformationException) { }   // meglio nessun suggerimento che una pagina d'errore
        // Max due link
        return nomi.Distinct().OrderBy(Priorita).Take(2).ToList();
    }

    private static List<Dictionary<string, object?>> Elenco(Database db)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT sc.id, sc.nome, sc.tipo, sc.sala_id, s.nome AS sala_nome, sc.ultimo_contatto, sc.ip, sc.created_at
            FROM schermi sc LEFT JOIN sale s ON s.id = sc.sala_id
            WHERE sc.revocato = 0 ORDER BY sc.tipo DESC, s.ordine, sc.nome
            """;
        var lista = new List<Dictionary<string, object?>>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var riga = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++) riga[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            // "Online" = ha dato un segno di vita negli ultimi due minuti
            riga["collegato"] = riga["ultimo_contatto"] is string s
                && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t)
                && DateTime.UtcNow - t < TimeSpan.FromMinutes(2);
            lista.Add(riga);
        }
        return lista;
    }

    // ---------------- abbinamento ----------------

    private static (string? tipo, string? sala_id, string? nome, string? errore) LeggiTipo(SqliteConnection c, JsonElement corpo)
    {
        string? T(string k) => corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()?.Trim() : null;
        var tipo = T("tipo");
        var sala = T("sala_id");
        var nome = T("nome");
        // Only these three types exist. A totem never has a room and gets a default name.
        if (tipo != "totem" && tipo != "sala" && tipo != "libro")
            return (null, null, null, "Scegli se è il totem d'ingresso, il display o il tablet del libro firme di una sala");
        if (tipo == "totem")
            return (tipo, null, string.IsNullOrWhiteSpace(nome) ? "Totem d'ingresso" : nome!, null);
        if (string.IsNullOrEmpty(sala))
            return (null, null, null, "Scegli la sala");
        using var verifica = c.CreateCommand();
        verifica.CommandText = "SELECT nome FROM sale WHERE id = $id AND deleted = 0";
        verifica.Parameters.AddWithValue("$id", sala);
        if (verifica.ExecuteScalar() is not string nomeSala)
            return (null, null, null, "Sala non trovata");
        // When no name is given, the default is built from the room's current name.
        return (tipo, sala, string.IsNullOrWhiteSpace(nome) ? (tipo == "libro" ? "Tablet libro firme " + nomeSala : "Display " + nomeSala) : nome!, null);
    }

    private static IResult NuovoCodice(Database db, JsonElement corpo)
    {
        // Si cancella lo sporco prima: i codici scaduti o già usati non servono più
        using (var c = db.Apri())
        {
            var (tipo, sala, nome, errore) = LeggiTipo(c, corpo);
            if (errore != null) return Results.BadRequest(Pratiche.Errore(errore));
            using (var pulizia = c.CreateCommand())
            {
                // The clean-up runs before the collision loop, so only live codes can collide. The
                // text comparison relies on Database.Adesso sorting like scade_at's format.
                pulizia.CommandText = "DELETE FROM codici_abbinamento WHERE scade_at < $t OR usato_at IS NOT NULL";
                pulizia.Parameters.AddWithValue("$t", Database.Adesso());
                pulizia.ExecuteNonQuery();
            }
            string codice;
            // The range is 0 to 999999, zero-padded: 42 becomes "000042". The loop redraws until
            // the code is not already stored.
            do { codice = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000"); }
            while (EsisteCodice(c, codice));
            var scade = DateTime.UtcNow.Add(DurataCodice);
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO codici_abbinamento (codice, nome, tipo, sala_id, scade_at) VALUES ($c, $n, $t, $s, $sc)";
            cmd.Parameters.AddWithValue("$c", codice);
            cmd.Parameters.AddWithValue("$n", nome);
            cmd.Parameters.AddWithValue("$t", tipo);
            cmd.Parameters.AddWithValue("$s", (object?)sala ?? DBNull.Value);
            // This is UTC with milliseconds and a Z suffix, and it is compared as text against
            // Database.Adesso.
            cmd.Parameters.AddWithValue("$sc", scade.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
            cmd.ExecuteNonQuery();
            return Results.Ok(new { codice, minuti = (int)DurataCodice.TotalMinutes });
        }
    }

    private static bool EsisteCodice(SqliteConnection c, string codice)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM codici_abbinamento WHERE codice = $c";
        cmd.Parameters.AddWithValue("$c", codice);
        return cmd.ExecuteScalar() != null;
    }

    private static IResult Abbina(Database db, HttpContext ctx, JsonElement corpo)
    {
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
        lock (Tentativi)
        {
            if (!Tentativi.TryGetValue(ip, out var lista)) lista = Tentativi[ip] = new();
            // Only failures are recorded. The tenth failure within 10 minutes gives 429 until the
            // oldest one ages out.
            lista.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromMinutes(10));
            if (lista.Count >= 10) return Results.Json(Pratiche.Errore("Troppi tentativi: riprova tra qualche minuto"), statusCode: 429);
        }
        // Non-digit characters are removed, so "123 456" is accepted as "123456".
        var codice = corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty("codice", out var v) && v.ValueKind == JsonValueKind.String
            ? new string((v.GetString() ?? "").Where(char.IsDigit).ToArray()) : "";
        using var c = db.Apri();
        string? nome, tipo, sala;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT nome, tipo, sala_id FROM codici_abbinamento WHERE codice = $c AND usato_at IS NULL AND scade_at > $t";
            cmd.Parameters.AddWithValue("$c", codice);
            cmd.Parameters.AddWithValue("$t", Database.Adesso());
            using var r = cmd.ExecuteReader();
            if (!r.Read())
            {
                // The list for this IP was created above, so the indexer finds it.
                lock (Tentativi) Tentativi[ip].Add(DateTime.UtcNow);
                return Results.BadRequest(Pratiche.Errore("Codice non valido o scaduto: generane uno nuovo dal programma"));
            }
            nome = r.GetString(0); tipo = r.GetString(1); sala = r.IsDBNull(2) ? null : r.GetString(2);
        }
        // 32 random bytes become unpadded base64url, 43 characters that need no escaping in a
        // cookie.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        using (var tx = c.BeginTransaction())
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The usato_at IS NULL condition lets only one request consume a code. A code that
                // was read above can still be taken by another request before this update.
                cmd.CommandText = "UPDATE codici_abbinamento SET usato_at = $t WHERE codice = $c AND usato_at IS NULL";
                cmd.Parameters.AddWithValue("$t", Database.Adesso());
                cmd.Parameters.AddWithValue("$c", codice);
                if (cmd.ExecuteNonQuery() == 0)   // un'altra richiesta l'ha appena usato
                    return Results.BadRequest(Pratiche.Errore("Codice non valido o scaduto: generane uno nuovo dal programma"));
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO schermi (id, nome, tipo, sala_id, token_hash, ultimo_contatto, ip, created_at)
                    VALUES ($id, $n, $tipo, $s, $h, $t, $ip, $t)
                    """;
                cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("$n", nome);
                cmd.Parameters.AddWithValue("$tipo", tipo);
                cmd.Parameters.AddWithValue("$s", (object?)sala ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$h", Hash(token));
                cmd.Parameters.AddWithValue("$t", Database.Adesso());
                cmd.Parameters.AddWithValue("$ip", ip);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // Only the hash is stored, so the raw token exists only in this cookie. It lasts five
        // years and is HttpOnly and SameSite Strict.
        ctx.Response.Cookies.Append(Cookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Expires = DateTimeOffset.UtcNow.AddYears(5), Path = "/" });
        var dove = tipo == "totem" ? "/schermi/totem.html" : tipo == "libro" ? "/schermi/libro.html" : "/schermi/sala.html";
        return Results.Ok(new { vai = dove });
    }

    private static IResult Modifica(Database db, string id, JsonElement corpo)
    {
        using var c = db.Apri();
        var (tipo, sala, nome, errore) = LeggiTipo(c, corpo);
        if (errore != null) return Results.BadRequest(Pratiche.Errore(errore));
        using var cmd = c.CreateCommand();
        // Type, room and name are validated by LeggiTipo. Revoked screens cannot be edited.
        cmd.CommandText = "UPDATE schermi SET tipo = $t, sala_id = $s, nome = $n WHERE id = $id AND revocato = 0";
        cmd.Parameters.AddWithValue("$t", tipo);
        cmd.Parameters.AddWithValue("$s", (object?)sala ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$n", nome);
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery() == 0 ? Results.NotFound(Pratiche.Errore("Schermo non trovato")) : Results.Ok(Elenco(db));
    }

    private static IResult Revoca(Database db, string id)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        // There is no revocato filter here, so revoking a screen twice still returns 204.
        cmd.CommandText = "UPDATE schermi SET revocato = 1 WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery() == 0 ? Results.NotFound(Pratiche.Errore("Schermo non trovato")) : Results.NoContent();
    }

    // ---------------- contenuto per lo schermo ----------------

    /// <summary>
    /// Quello di cui l'apparecchio ha bisogno per dipingersi. Il riquadro della sala non contiene tutta
    /// la pratica (anagrafica e documenti restano riservati agli incaricati), solo ciò che mostra un
    /// display pubblico: nome, età, funerale.
    /// </summary>
    private static IResult Dati(Database db, HttpContext ctx, string? tipoAnteprima, string? salaAnteprima)
    {
        // Dal programma si può guardare la pagina senza fare prima tutta la procedura di abbinamento:
        // il loopback è già limitato alla casa e ai suoi incaricati, niente cookie da collegare
        string tipo, salaId;
        var ip = ctx.Connection.RemoteIpAddress;
        // A preview is allowed only from loopback with a tipo. Any value other than "sala",
        // "libro" included, renders as a totem.
        if (ip != null && IPAddress.IsLoopback(ip) && !string.IsNullOrEmpty(tipoAnteprima))
        { tipo = tipoAnteprima == "sala" ? "sala" : "totem"; salaId = salaAnteprima ?? ""; }
        else
        {
            var scr = SchermoDaRichiesta(db, ctx);
            if (scr == null) return Results.Json(Pratiche.Errore("Schermo non abbinato"), statusCode: 401);
            tipo = scr.tipo; salaId = scr.sala_id ?? "";
        }
        var conf = Strumenti.Leggi(db);
        // Sale.Elenco frees finished rooms, so polling screens also release them.
        var sale = Sale.Elenco(db);
        using var c = db.Apri();
        var defunti = new List<object?>();
        foreach (var sala in sale)
        {
            // Only "sala" screens are filtered to their own room. Other types receive every room,
            // with defunto null where the room is free.
            if (tipo == "sala" && (string)sala["id"]! != salaId) continue;
            object? defunto = null;
            // Only these fields leave the server. The rest of the pratica stays private.
            if (sala["pratica_id"] is string pid && Pratiche.Leggi(c, pid) is { } p)
            {
                defunto = new
                {
                    nome = p["nome"], cognome = p["cognome"],
                    data_nascita = p["data_nascita"], data_decesso = p["data_decesso"],
                    foto = p["foto_principale"] is string f ? "/media/foto/" + f : null,
                    funerale_data = p["funerale_data"], funerale_ora = p["funerale_ora"], chiesa = p["chiesa"],
                    partenza = p.TryGetValue("partenza_tipo", out var pt) && pt is string t && Sale.EtichettePartenza.TryGetValue(t, out var et) ? et : "Partenza",
                    partenza_luogo = p["partenza_luogo"],
                    destinazione = p["destinazione"],
                    orari_visita = p["orari_visita"],
                };
            }
            defunti.Add(new { id = sala["id"], nome = sala["nome"], numero = sala["numero"], defunto });
        }
        // An empty list for a sala screen means its room is deleted or the id is unknown.
        if (tipo == "sala" && defunti.Count == 0)
            return Results.Json(Pratiche.Errore("La sala di questo schermo non esiste più: abbinalo di nuovo"), statusCode: 404);
        // L'ora del server: un display Android o un tablet iPad con anni di autonomia non si può
        // affidare all'orologio interno
        return Results.Ok(new
        {
            tipo,
            agenzia = conf.GetValueOrDefault("agenzia_nome") ?? "Casa Funeraria",
            defunti,
            slide = Sale.ElencoSlide(db),
            ora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            stile = Strumenti.StileSchermi(db),
        });
    }
}
