using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

// Due cose messe insieme: il calcolo del codice fiscale e le impostazioni dell'agenzia,
// con il logo che va sugli schermi.
public static partial class Strumenti
{
    // Le impostazioni modificabili, con il valore di partenza.
    public static readonly Dictionary<string, string> ImpostazioniPredefinite = new()
    {
        ["orario_mattina"] = "08:00–12:00",
        ["orario_pomeriggio"] = "16:00–20:00",
        ["agenzia_nome"] = "Casa Funeraria",
        ["schermi_stile"] = "classico", ["schermi_cartiglio"] = "ovale", ["schermi_logo"] = "originale",
        ["evviria_chiave"] = "", ["sede_id"] = "",
    };
    /// <summary>
    /// Keys limited to a fixed list of choices. All other keys are checked one by one in the PUT.
    /// </summary>
    private static readonly Dictionary<string, string[]> ValoriAmmessi = new()
    {
        ["schermi_stile"] = new[] { "classico", "carrara", "notte", "verde" }, // il tema dello schermo in onda
        ["schermi_cartiglio"] = new[] { "ovale", "rett" },
        ["schermi_logo"] = new[] { "originale", "tema" },
    };

    public static void Registra(WebApplication app, Database db, Luoghi luoghi)
    {
        app.MapPost("/api/codice-fiscale/calcola", (JsonElement corpo) =>
        {
            // Only non-blank strings count, and they are trimmed. A number, null or empty string
            // counts as missing.
            static string Campo(string k, JsonElement c) =>
                c.ValueKind == JsonValueKind.Object && c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
            var mancano = new List<string>();
            var cognome = Campo("cognome", corpo); if (cognome is null) mancano.Add("cognome");
            var nome = Campo("nome", corpo); if (nome is null) mancano.Add("nome");
            var sesso = Campo("sesso", corpo);
            // It must be exactly "F" or "M", so lowercase is rejected.
            if (sesso is not ("F" or "M")) mancano.Add("sesso");
            // Only yyyy-MM-dd is accepted. A missing value fails the parse and is reported as
            // missing.
            if (!DateTime.TryParseExact(Campo("data_nascita", corpo), "yyyy-MM-dd", null,
                    System.Globalization.DateTimeStyles.None, out var dn))
                mancano.Add("data di nascita");
            var luogo = Campo("luogo_nascita", corpo);
            if (luogo is null) mancano.Add("luogo di nascita");
            // All missing fields are listed in a single message.
            if (mancano.Count > 0)
                return Results.BadRequest(new { error = "Per calcolarlo servono: " + string.Join(", ", mancano) });
            var (l, candidati) = luoghi.Trova(luogo, Campo("provincia_nascita", corpo));
            if (l is null)
            {
                // Several matching towns means a province is needed. Zero or one candidate without
                // a match is reported as not found.
                var msg = candidati.Count > 1
                    ? $"Ci sono più comuni chiamati {luogo}: indica la provincia ({string.Join(", ", candidati.Select(c => c.p))})"
                    : $"Non trovo il comune o lo stato “{luogo}”: sceglilo dai suggerimenti";
                return Results.BadRequest(new { error = msg });
            }
            // sesso is "F" or "M" here, so [0] passes the letter itself.
            return Results.Ok(new { codice = CodiceFiscale.Calcola(cognome!, nome!, sesso![0], dn, l.c), luogo = l });
        });

        app.MapGet("/api/impostazioni", () => Results.Ok(Leggi(db)));

        app.MapPut("/api/impostazioni", (Dictionary<string, string> corpo) =>
        {
            var errori = new Dictionary<string, string>();
            // Each valid key is saved as soon as it passes. Bad keys in the same request do not
            // roll back good ones.
            foreach (var (k, vRaw) in corpo)
            {
                if (!ImpostazioniPredefinite.ContainsKey(k)) continue; // chiavi sconosciute: ignorate
                string v;
                if (ValoriAmmessi.TryGetValue(k, out var ammessi))
                {
                    v = (vRaw ?? "").Trim();
                    if (!ammessi.Contains(v)) { errori[k] = "Scelta non valida"; continue; }
                    // "tema" is refused until a logo-tema file has been uploaded.
                    if (k == "schermi_logo" && v == "tema" && Strumenti.FileLogo(db, "logo-tema") is null)
                    { errori[k] = "Manca il logo a tema"; continue; }       // niente opzione che punta a un logo che non c'è
                }
                else if (k == "evviria_chiave")
                {
                    // The value is uppercased before the check, so lowercase input is accepted.
                    // Empty is allowed and clears the key.
                    v = (vRaw ?? "").Trim().ToUpperInvariant();
                    if (v.Length > 0 && !Regex.IsMatch(v, @"^MS(-[A-Z0-9]{5}){4}$"))
                    { errori[k] = "La chiave ha questa forma: MS-XXXXX-XXXXX-XXXXX-XXXXX"; continue; }
                }
                else if (k == "sede_id")
                {
                    v = (vRaw ?? "").Trim();
                    // Empty is allowed. Otherwise it takes up to 40 letters, digits or hyphens.
                    if (v.Length > 40 || !Regex.IsMatch(v, @"^[A-Za-z0-9-]*$")) { errori[k] = "Sede non valida"; continue; }
                }
                else if (k == "agenzia_nome")
                {
                    v = (vRaw ?? "").Trim();
                    if (v.Length is 0 or > 100) { errori[k] = "Scrivi il nome dell'agenzia (massimo 100 caratteri)"; continue; }
                }
                else
                {
                    // Spaces are removed and hyphens become en dashes: "08:00 - 12:00" is stored
                    // as "08:00–12:00".
                    v = (vRaw ?? "").Trim().Replace(" ", "").Replace("-", "–");
                    if (!FasciaOraria().IsMatch(v)) { errori[k] = "Scrivi l'orario come 08:00–12:00"; continue; }
                }
                using var c = db.Apri();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO impostazioni(chiave, valore) VALUES ($k, $v) ON CONFLICT(chiave) DO UPDATE SET valore = $v";
                cmd.Parameters.AddWithValue("$k", k); cmd.Parameters.AddWithValue("$v", v);
                cmd.ExecuteNonQuery();
                // The checks start only when a non-empty key was saved.
                if (k == "evviria_chiave" && v.Length > 0) Cifratura.ProvaOra(db);
                if (k == "evviria_chiave" && v.Length > 0) Prova.Controlla(db);
            }
            // With errors the answer is 400, even though the valid keys are already stored.
            return errori.Count > 0 ? Results.BadRequest(Pratiche.Errore("Controlla i campi", errori)) : Results.Ok(Leggi(db));
        });

        // Il logo dell'agenzia: due file, quello originale e quello a tema.
        app.MapGet("/api/logo", () =>
        {
            var f = Strumenti.FileLogo(db, "logo");
            var ft = Strumenti.FileLogo(db, "logo-tema");
            // "v" cambia quando si cambia il file: così il browser non si tiene quello vecchio in memoria e
            // l'immagine si vede subito, senza dover ricaricare.
            return Results.Ok(new
            {
                url = f is null ? null : "/media/logo?v=" + File.GetLastWriteTimeUtc(f).Ticks,
                urlTema = ft is null ? null : "/media/logo-tema?v=" + File.GetLastWriteTimeUtc(ft).Ticks,
            });
        });

        // L'endpoint dell'upload disattiva l'anti-falsificazione CSRF di ASP.NET Core.
        app.MapPost("/api/logo/{tipo}", async (string tipo, HttpRequest req) =>
        {
            if (tipo is not ("logo" or "logo-tema")) return Results.NotFound();
            if (!req.HasFormContentType) return Results.BadRequest(Pratiche.Errore("Manca il file del logo"));
            var form = await req.ReadFormAsync();
            var file = form.Files.GetFile("logo");
            if (file is null || file.Length == 0) return Results.BadRequest(Pratiche.Errore("Manca il file del logo"));
            // Il logo viene letto per intero solo dopo aver controllato la misura, così una foto gigante non ha occupato
            // la memoria prima del controllo.
            if (file.Length > LogoMassimo) return Results.BadRequest(Pratiche.Errore("Il logo supera i 5 MB"));
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var byteLogo = ms.ToArray();
            var ext = Foto.Estensione(byteLogo);           // PNG, JPG o WEBP, e basta.
            if (ext is null) return Results.BadRequest(Pratiche.Errore("Il logo deve essere un'immagine PNG, JPG o WEBP"));
            var dir = Path.Combine(db.DataDir, "logo");
            Directory.CreateDirectory(dir);
            // FileLogo takes the first tipo.* file it finds, so an old logo with a different
            // extension must not remain.
            foreach (var f in Directory.GetFiles(dir, tipo + ".*")) File.Delete(f);      // sostituisce, non accumula
            await File.WriteAllBytesAsync(Path.Combine(dir, tipo + ext), byteLogo);
            // Current ticks make the URL differ after each upload.
            return Results.Ok(new { url = "/media/" + tipo + "?v=" + DateTime.UtcNow.Ticks });
        }).DisableAntiforgery();

        app.MapGet("/media/{tipo}", (string tipo, HttpResponse res) =>
        {
            if (tipo is not ("logo" or "logo-tema")) return Results.NotFound();
            var f = Strumenti.FileLogo(db, tipo);
            if (f is null) return Results.NotFound();
            res.Headers.CacheControl = "no-cache";       // il browser lo ascolta: niente copia vecchia
            // Anything other than .png or .webp is served as JPEG.
            var tipoFile = Path.GetExtension(f) switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
            return Results.File(f, tipoFile);
        });
    }

    // Il logo che sta sullo schermo: vale quello a tema se lo si è scelto nelle impostazioni
    // e il file c'è; altrimenti quello originale, con la data di modifica nell'indirizzo.
    public static object StileSchermi(Database db)
    {
        var imp = Leggi(db);
        // If "tema" is chosen but the file is gone, the original logo is used and temaLogo is
        // false.
        var usaTema = imp["schermi_logo"] == "tema" && Strumenti.FileLogo(db, "logo-tema") is not null;
        var tipo = usaTema ? "logo-tema" : "logo";
        var f = Strumenti.FileLogo(db, tipo);
        return new
        {
            stile = imp["schermi_stile"], cartiglio = imp["schermi_cartiglio"],
            url = f is null ? null : $"/media/{tipo}?v={File.GetLastWriteTimeUtc(f).Ticks}",
            temaLogo = usaTema,
        };
    }

    /// <summary>Le impostazioni: quelle che mancano nel database si prendono dai valori predefiniti.</summary>
    public static Dictionary<string, string> Leggi(Database db)
    {
        // Starts from a copy of the defaults, so the shared dictionary is never changed. Stored
        // values override it, and a NULL value keeps the default.
        var r = new Dictionary<string, string>(ImpostazioniPredefinite);
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT chiave, valore FROM impostazioni";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) if (!rd.IsDBNull(1)) r[rd.GetString(0)] = rd.GetString(1);
        return r;
    }

    // Il logo sta nella cartella dei dati, dentro logo/: logo.* è quello originale,
    // logo-tema.* quello a tema.
    public static string FileLogo(Database db, string tipo)
    {
        var dir = Path.Combine(db.DataDir, "logo");
        return Directory.Exists(dir) ? Directory.GetFiles(dir, tipo + ".*").FirstOrDefault() : null;
    }

    /// <summary>
    /// 5 &lt;&lt; 20 = 5,242,880 bytes.
    /// </summary>
    private const long LogoMassimo = 5L << 20; // 5 MB
    /// <summary>
    /// Hours run 00–23 and minutes 00–59. Either a hyphen or an en dash may separate the two times.
    /// </summary>
    [GeneratedRegex(@"^([01]\d|2[0-3]):[0-5]\d[–-]([01]\d|2[0-3]):[0-5]\d$")]
    private static partial Regex FasciaOraria();
}
