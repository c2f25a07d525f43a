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

        var ora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var scaduta = s.GetValueOrDefault("prova_scaduta") == "1"
                      || string.CompareOrdinal(ora, scade) > 0;
        var giorni = DateTime.TryParse(scade[..Math.Min(10, scade.Length)], out var d)
            ? Math.Max(0, (d.Date - DateTime.Today).Days) : 0;
        return new Info(true, scade, scaduta, giorni, false);
    }

    private static void Scrivi(Database db, string k, string v)
    {
        using var c = db.Apri();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO impostazioni(chiave, valore) VALUES ($k, $v) "
                        + "ON CONFLICT(chiave) DO UPDATE SET valore = $v";
        cmd.Parameters.AddWithValue("$k", k);
        cmd.Parameters.AddWithValue("$v", v);
        cmd.ExecuteNonQuery();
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
            var k = (d.TryGetProperty("chiave", out var v) ? v.GetString() : null)
                    ?.Trim().ToUpperInvariant() ?? "";
            if (!Regex.IsMatch(k, @"^MS(-[A-Z0-9]{5}){4}$"))
                return Results.BadRequest(Pratiche.Errore(
                    "La chiave ha questa forma: MS-XXXXX-XXXXX-XXXXX-XXXXX"));

            var perche = await Controlla(db, k);
            if (perche is not null)
                return Results.BadRequest(Pratiche.Errore(perche));

            Cifratura.ProvaOra(db);
            return Results.Ok(Stato(db));
        });
    }
}
