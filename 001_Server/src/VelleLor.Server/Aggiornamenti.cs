using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelleLor.Server;

// =====================================================================
//  Aggiornamenti: "c'è una versione nuova?" e l'installazione da programma
// =====================================================================
public static class Aggiornamenti
{
    /// <summary>
    /// Shared client: the 15-minute timeout leaves room for large installer downloads, while the
    /// version check passes its own 10-second token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    private sealed record Pacchetto(string file, string sha256, long @byte);

    /// <summary>Indirizzo dei pacchetti indicato dal server delle versioni, se è https.</summary>
    private static string _base;

    /// <summary>Legge <c>/versione</c>: ultima versione, novità e il pacchetto adatto a questo programma.</summary>
    private static async Task<(string ultima, string[] novita, Pacchetto pacchetto)> Leggi()
    {
        using var r = await Http.GetAsync(AiEvviria.IndirizzoAttuale() + "/versione",
            new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        r.EnsureSuccessStatusCode();
        using var corpo = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        var radice = corpo.RootElement;

        // Only an https address is kept. Anything else sets _base back to null, so Base() falls
        // back to the default address. This is rewritten on every Leggi call.
        _base = radice.TryGetProperty("base", out var b) && b.GetString() is { } bs && bs.StartsWith("https://") ? bs : null;
        var novita = radice.TryGetProperty("novita", out var nl) ? nl.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
        Pacchetto pacchetto = null;
        // Se il centro ha l'elenco per ogni versione, prende quella che servirebbe a QUESTO programma
        if (radice.TryGetProperty("aggiornamenti", out var per) && per.TryGetProperty(StudioServer.Versione, out var voce))
        {
            // The entry for this exact version wins, and "completo" is used only when there is
            // none.
            pacchetto = LeggiPacchetto(voce);
        }
        else if (radice.TryGetProperty("completo", out var c))
        {
            pacchetto = LeggiPacchetto(c);
        }
        // If "ultima" is missing, GetProperty throws KeyNotFoundException, which the GET handler
        // turns into the "serve internet" reply.
        return (radice.GetProperty("ultima").GetString(), novita, pacchetto);

        static Pacchetto LeggiPacchetto(JsonElement x) => new(x.GetProperty("file").GetString()!, x.GetProperty("sha256").GetString()!, x.GetProperty("byte").GetInt64());
    }


    /// <summary>Indirizzo dove stanno i pacchetti: quello indicato dal server, altrimenti quello predefinito.</summary>
    private static Task<string> Base() => Task.FromResult(_base ?? "https://cdn.pacchetti-studio.example/studio/aggiornamenti/");

    /// <summary>Solo se la versione sul sito è più nuova di quella che stai usando.</summary>
    static bool Nuova(string ultima, string attuale) => Version.TryParse(ultima, out var u) && Version.TryParse(attuale, out var a) && u > a;

    /// <summary>
    /// 0 means idle and 1 means an installation is running. It only changes through Interlocked.
    /// </summary>
    static int _inCorso;

    /// <summary>Espone il controllo degli aggiornamenti e l'installazione: scarica l'installatore, ne verifica l'impronta, lo avvia e chiude il programma.</summary>
    public static void Registra(WebApplication app)
    {
        app.MapGet("/api/aggiornamento", async () =>
        {
            // App in demo: niente controllo in rete.
            if (Demo.Attiva)
            {
                return Results.Ok(new { attuale = StudioServer.Versione, ultima = StudioServer.Versione, disponibile = false, novita = Array.Empty<string>(), aggiornabile = true });
            }
            try
            {
                var (ultima, novita, pac) = await Leggi();
                // Not available if either version string fails Version.TryParse or no package fits
                // this version.
                var disponibile = Nuova(ultima, StudioServer.Versione) && pac is not null;
                return Results.Ok(new
                {
                    attuale = StudioServer.Versione,
                    ultima,
                    disponibile,
                    novita,
                    file = pac?.file,
                    dimensioneMb = pac is null ? 0 : Math.Round(pac.@byte / 1048576.0, 1),
                    volevoInFinestra = pac?.file.Contains("Aggiornamento") ?? false,
                    // L'installazione da qui funziona solo su Windows.
                    aggiornabile = OperatingSystem.IsWindows()
                });
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
            {
                return Results.Ok(new { attuale = StudioServer.Versione, disponibile = false, messaggio = "Controllo aggiornamenti non riuscito: serve internet" });
            }
        });

        app.MapPost("/api/aggiornamento/installa", async () =>
        {
            // Solo su Windows.
            if (!OperatingSystem.IsWindows()) { return Results.Json(Pratiche.Errore("L'aggiornamento automatico funziona solo su Windows"), statusCode: 400); }
            // Un aggiornamento alla volta
            if (Interlocked.Exchange(ref _inCorso, 1) == 1)
            { 
                // This return is outside the try, so finally does not reset the flag held by the
                // request already running.
                return Results.Json(Pratiche.Errore("Aggiornamento già in corso"), statusCode: 409); 
            }
            try
            {
                var (ultima, _, pac) = await Leggi();
                if (pac is null || !Nuova(ultima, StudioServer.Versione))
                {
                    return Results.Json(Pratiche.Errore("Il programma è già aggiornato"), statusCode: 400);
                }
                // Scarica in una cartella temporanea, in scrittura
                var cartella = Path.Combine(Path.GetTempPath(), "VelleLor-aggiornamento");
                Directory.CreateDirectory(cartella);
                // GetFileName keeps only the last segment, so the file always lands inside
                // cartella.
                var percorso = Path.Combine(cartella, Path.GetFileName(pac.file));
                var baseAgg = await Base();
                // ResponseHeadersRead streams the body straight to disk instead of holding the
                // whole installer in memory.
                using (var risposta = await Http.GetAsync(baseAgg + Uri.EscapeDataString(pac.file), HttpCompletionOption.ResponseHeadersRead))
                {
                    risposta.EnsureSuccessStatusCode();
                    await using var file = File.Create(percorso);
                    await risposta.Content.CopyToAsync(file);
                }

                // Ricalcola l'impronta del file scaricato
                string impronta;
                // The write stream was disposed when the block above ended, so every byte is on
                // disk before hashing.
                await using (var letto = File.OpenRead(percorso))
                {
                    impronta = Convert.ToHexString(await SHA256.HashDataAsync(letto)).ToLowerInvariant();
                }
                // Both sides are lowercase hex, so the letter case the server uses for sha256 does
                // not matter.
                if (impronta != pac.sha256.ToLowerInvariant())
                {
                    // The mismatched file is removed so it can never be launched.
                    File.Delete(percorso);
                    return Results.Json(Pratiche.Errore("Il file scaricato non è integro: riprova più tardi"), statusCode: 502);
                }

                // Chiude il programma e avvia l'installatore: la pagina si ricarica da sola
                Process.Start(new ProcessStartInfo(percorso) { UseShellExecute = true });
                // The 1.5 s delay lets this response reach the page before the process exits.
                _ = Task.Run(async () => { await Task.Delay(1500); Environment.Exit(0); });
                return Results.Ok(new { installazioneAvviata = true, versione = ultima });
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or JsonException)
            {
                return Results.Json(Pratiche.Errore("Scaricamento non riuscito: controlla internet e riprova"), statusCode: 503);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return Results.Json(Pratiche.Errore("Aggiornamento annullato (Windows non ha avuto il permesso di avviarlo)"), statusCode: 400);
            }
            finally
            {
                Interlocked.Exchange(ref _inCorso, 0);
            }
        });
    }
}
