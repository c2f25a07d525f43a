/*
 * Tracks a trial period and activates a licence key. Stato reads the stored settings and derives
 * whether the trial is active or expired and how many days remain. Controlla posts the key and
 * machine name to a remote service, hands the reply to Licenza.SalvaProva, and stores a newly
 * given key only after success. Registra exposes three routes: read the status, recheck with the
 * saved key, and submit a new key, which is format-checked and verified before Cifratura.ProvaOra
 * runs.
 */
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelleLor.Server;

/// <summary>
/// Stato della prova e attivazione della chiave di licenza.
/// </summary>
public static partial class Prova
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public sealed record Info(bool attiva, string? scade, bool scaduta, int giorni, bool serve_chiave);

    public static Info Stato(Database db)
    {
        var s = Strumenti.Leggi(db);
        var scade = s.GetValueOrDefault("prova_scade");
        if (string.IsNullOrEmpty(scade))
            return new Info(false, null, false, 0, false);

        // The expiry check compares text, so it follows time order only when the stored value uses
        // this same zero-padded layout.
        var ora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var scaduta = s.GetValueOrDefault("prova_scaduta") == "1"
                      || string.CompareOrdinal(ora, scade) > 0;
        // Only the first ten characters, the date part, are parsed; a date three days ahead gives
        // 3, a past date gives 0, and unparseable text also gives 0.
        var giorni = DateTime.TryParse(scade[..Math.Min(10, scade.Length)], out var d)
            ? Math.Max(0, (d.Date - DateTime.Today).Days) : 0;
        return new Info(true, scade, scaduta, giorni, false);
    }

    private static void Scrivi(Database db, string k, string v)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        // Upsert keeps one row per key and overwrites the existing value.
        cmd.CommandText = "INSERT INTO impostazioni(chiave, valore) VALUES ($k, $v) "
                        + "ON CONFLICT(chiave) DO UPDATE SET valore = $v";
        cmd.Parameters.AddWithValue("$k", k);
        cmd.Parameters.AddWithValue("$v", v);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Chiede al server lo stato della prova con la chiave (quella data, o quella salvata).
    /// Torna null se è andata, altrimenti il motivo.</summary>
    public static async Task<string?> Controlla(Database db, string? chiave = null)
    {
        // A key passed in takes precedence over the saved one.
        var k = chiave ?? Strumenti.Leggi(db).GetValueOrDefault("evviria_chiave");
        if (string.IsNullOrWhiteSpace(k))
            return "Collega il programma a EvviRia: Impostazioni → Collegamento a EvviRia";
        using var msg = new HttpRequestMessage(HttpMethod.Post, AiEvviria.IndirizzoAttuale() + "/licenza/prova")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { chiave = k, pc = Environment.MachineName }),
                System.Text.Encoding.UTF8, "application/json"),
        };
        // The key goes both in the JSON body and, trimmed, in the Bearer header.
        msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", k.Trim());
        try
        {
            using var r = await Http.SendAsync(msg);
            JsonElement j = default;
            // A body that is not JSON leaves j undefined, so T returns null and the fallback
            // message is used.
            try { j = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone(); } catch (JsonException) { }
            string? T(string n) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (!r.IsSuccessStatusCode) return T("errore") ?? "Chiave non accettata";
            Licenza.SalvaProva(db, j);
            // Only a key passed in is saved, and only after success, so a rejected key never
            // replaces the stored one.
            if (chiave is not null) Scrivi(db, "evviria_chiave", chiave);
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The 20-second client timeout surfaces as TaskCanceledException, so timeouts also
            // produce this message.
            return "Nessuna connessione a internet";
        }
    }

    // ----- rotte HTTP -----
    public static void Registra(WebApplication app, Database db)
    {
        app.MapGet("/api/prova", () => Results.Ok(Stato(db)));

        app.MapPost("/api/prova/controlla", async () =>
        {
            var perche = await Controlla(db);
            return perche is null ? Results.Ok(Stato(db))
                : Results.BadRequest(Pratiche.Errore(perche));
        });

        // POST { chiave: "MS-XXXXX-..." }
        app.MapPost("/api/prova/chiave", async (JsonElement d) =>
        {
            // A missing property yields an empty string, which then fails the pattern check.
            var k = (d.TryGetProperty("chiave", out var v) ? v.GetString() : null)
                    ?.Trim().ToUpperInvariant() ?? "";
            // For example, "ms-abcde-12345-fghij-67890" passes after trimming and upper-casing.
            if (!Regex.IsMatch(k, @"^MS(-[A-Z0-9]{5}){4}$"))
                return Results.BadRequest(Pratiche.Errore(
                    "La chiave ha questa forma: MS-XXXXX-XXXXX-XXXXX-XXXXX"));

            var perche = await Controlla(db, k);
            if (perche is not null)
                return Results.BadRequest(Pratiche.Errore(perche));

            // Runs only once the remote check has accepted the key.
            Cifratura.ProvaOra(db);
            return Results.Ok(Stato(db));
        });
    }
}
