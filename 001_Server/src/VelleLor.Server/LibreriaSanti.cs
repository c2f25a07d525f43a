/*
 * Keeps a local mirror of a remote catalog of saint images and serves it over HTTP. Registra maps
 * a file endpoint and a status endpoint, and unless Demo.Attiva is set it starts a background loop
 * that runs Sincronizza after 15 seconds and then every six hours. Sincronizza downloads the
 * catalog, replaces the on-disk copy and the in-memory cache, fetches thumbnails and then missing
 * full images, and deletes stale files. FileLocale serves the endpoint and the sync alike,
 * downloading on demand under a two-slot semaphore. Elenco turns catalog entries into list items
 * whose ids are offset by PrimoId.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VelleLor.Server;

/// <summary>Libreria di santini legacy (id derivato dal nome file, scheda completa)
/// scaricata dal CDN. Si sincronizza da sola all'avvio, senza interventi manuali.</summary>
public static class LibreriaSanti
{
    /// <summary>
    /// Offset added to the numeric tail of an entry key, e.g. key "santo-17" gives id 1_000_017.
    /// </summary>
    public const long PrimoId = 1_000_000;

    /// <summary>
    /// One image of an entry: nome is the full image and miniatura its thumbnail; sha256 is
    /// compared as hex, ignoring case, against the downloaded full image only.
    /// </summary>
    private record FileVoce(string nome, string sha256, long @byte, string miniatura);
    private record Voce(string chiave, string nome, string categoria,
                        Dictionary<string, FileVoce> file);
    private record Catalogo(string versione, string @base, List<Voce> voci);

    /// <summary>
    /// A request that exceeds the three-minute timeout surfaces as TaskCanceledException, which
    /// FileLocale turns into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };
    private static readonly object Blocco = new();
    /// <summary>
    /// Allows at most two concurrent downloads, shared by the sync loop and the media endpoint.
    /// </summary>
    private static readonly SemaphoreSlim Scaricamento = new(2);
    /// <summary>
    /// Cached catalog guarded by Blocco; filled lazily by Leggi and replaced wholesale by
    /// Sincronizza.
    /// </summary>
    private static Catalogo? _catalogo;

    /// <summary>
    /// Trailing slashes are trimmed so paths can be appended directly.
    /// </summary>
    private static string Base() =>
        (Environment.GetEnvironmentVariable("EVVIRIA_CDN") ?? "https://cdn.santini-media.example").TrimEnd('/');

    private static string Cartella(Database db)
    {
        string c = Path.Combine(db.DataDir, "libreria", "santi");
        Directory.CreateDirectory(c);
        return c;
    }

    public static void Registra(WebApplication app, Database db)
    {
        // Any name not ending in .webp is served as PNG; 404 when the key or file is not in the
        // catalog or the download fails.
        app.MapGet("/media/libreria/santi/{chiave}/{file}", async (string chiave, string file) =>
        {
            string? p = await FileLocale(db, chiave, file);
            return p == null ? Results.NotFound()
                : Results.File(p, file.EndsWith(".webp") ? "image/webp" : "image/png");
        });
        // Stato della libreria scaricata (per verificare senza guardare i log)
        app.MapGet("/api/libreria/stato", () =>
        {
            Catalogo? c = Leggi(db);
            if (c == null) return Results.Json(new { voci = 0, presenti = 0 });
            string cartella = Cartella(db);
            // An entry counts as present only when all of its full images exist; thumbnails are
            // not checked.
            int presenti = c.voci.Count(v => v.file.Values.All(f =>
                File.Exists(Path.Combine(cartella, v.chiave, f.nome))));
            return Results.Json(new { versione = c.versione, voci = c.voci.Count, presenti });
        });
        if (!Demo.Attiva)
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(15));   // lascia finire l'avvio
                while (true)
                {
                    // Errors are logged and swallowed so a failed sync does not end the loop.
                    try { await Sincronizza(db); }
                    catch (Exception ex) { Console.WriteLine($"Libreria santi: {ex.Message}"); }
                    await Task.Delay(TimeSpan.FromHours(6));      // poi controlla aggiornamenti
                }
            });
    }

    public static IEnumerable<object> Elenco(Database db)
    {
        Catalogo? cat = Leggi(db);
        if (cat == null) yield break;
        foreach (Voce v in cat.voci)
        {
            // Entries lacking either the "colorata" or "trasparente" variant are skipped.
            if (!v.file.TryGetValue("colorata", out FileVoce? colorata) ||
                !v.file.TryGetValue("trasparente", out FileVoce? mini)) continue;
            string seg = v.chiave.Split('-').Last();
            // A non-numeric tail leaves 0, so the id is exactly PrimoId.
            long.TryParse(seg, out long parteNumero);
            long id = PrimoId + parteNumero;
            string baseF = "/media/libreria/santi/" + Uri.EscapeDataString(v.chiave) + "/";
            yield return new
            {
                id,
                nome = v.nome,
                file = baseF + colorata.nome,
                categoria = v.categoria,
                miniatura = baseF + mini.nome,
                miniaturaColor = baseF + colorata.miniatura,
                miniaturaGray = baseF + mini.miniatura,
                legacy = true,
            };
        }
    }

    private static Catalogo? Leggi(Database db)
    {
        lock (Blocco)
        {
            // Once loaded, the cache is never re-read from disk; after a parse failure it stays
            // null and the next call tries the file again.
            if (_catalogo != null) return _catalogo;
            string f = Path.Combine(Cartella(db), "catalogo.json");
            if (!File.Exists(f)) return null;
            try
            {
                _catalogo = JsonSerializer.Deserialize<Catalogo>(File.ReadAllText(f));
            }
            catch (JsonException) { _catalogo = null; }  // catalogo scaricato monco/corrotto
            return _catalogo;
        }
    }

    /// <summary>Scarica il catalogo, sostituisce la copia locale e scarica i file mancanti.</summary>
    public static async Task Sincronizza(Database db)
    {
        string testo = await Http.GetStringAsync($"{Base()}/studio/libreria/santi/catalogo.json");
        // Deserialize yields null for a literal JSON null, reported as empty data.
        Catalogo catalogo = JsonSerializer.Deserialize<Catalogo>(testo)
                            ?? throw new InvalidDataException("catalogo vuoto");
        string cartella = Cartella(db);
        string tmp = Path.Combine(cartella, "catalogo.json.tmp");
        await File.WriteAllTextAsync(tmp, testo);      // scrittura atomica: niente catalogo monco
        File.Move(tmp, Path.Combine(cartella, "catalogo.json"), true);
        // The cache is swapped only after the file is in place, so FileLocale calls during the
        // sync resolve against the new entries.
        lock (Blocco) _catalogo = catalogo;
        // Prima le miniature, poi le immagini complete non ancora presenti
        foreach (Voce v in catalogo.voci)
            foreach (FileVoce f in v.file.Values)
                await FileLocale(db, v.chiave, f.miniatura);
        // Counts full images newly downloaded; failed or hash-rejected downloads are not counted.
        int fatti = 0;
        foreach (Voce v in catalogo.voci)
            foreach (FileVoce f in v.file.Values)
                if (!File.Exists(Path.Combine(cartella, v.chiave, f.nome)) &&
                    await FileLocale(db, v.chiave, f.nome) != null) fatti++;
        // Elimina file non più nel catalogo
        HashSet<string> previsti = catalogo.voci
            .SelectMany(v => v.file.Values.SelectMany(
                f => new[] { Path.Combine(v.chiave, f.nome), Path.Combine(v.chiave, f.miniatura) }))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files inside per-key subfolders are checked, so catalogo.json at the top level
        // survives; leftover .part files are not listed and get deleted.
        foreach (string dir in Directory.GetDirectories(cartella))
            foreach (string file in Directory.GetFiles(dir))
                if (!previsti.Contains(Path.Combine(Path.GetFileName(dir), Path.GetFileName(file))))
                    File.Delete(file);
        if (fatti > 0)
            Console.WriteLine($"Libreria santi: {fatti} immagini nuove scaricate");
    }

    private static async Task<string?> FileLocale(Database db, string chiave, string file)
    {
        Catalogo? cat = Leggi(db);
        Voce? v = cat?.voci.FirstOrDefault(x => x.chiave == chiave);
        // Only names listed for that key, as full image or thumbnail, are served or downloaded.
        FileVoce? f = v?.file.Values.FirstOrDefault(x => x.nome == file || x.miniatura == file);
        if (v == null || f == null) return null;
        string percorso = Path.Combine(Cartella(db), chiave, file);
        if (File.Exists(percorso)) return percorso;
        // Semaforo anche sulle richieste della vetrina (molte miniature da scaricare insieme)
        await Scaricamento.WaitAsync();
        try
        {
            // Checked again after waiting, since another caller may have finished the same
            // download meanwhile.
            if (File.Exists(percorso)) return percorso;
            byte[] dati = await Http.GetByteArrayAsync($"{Base()}{cat!.@base}/{Uri.EscapeDataString(chiave)}/{Uri.EscapeDataString(file)}");

            // Verifica integrità su ciò che si è effettivamente scaricato
            if (file == f.nome && !Convert.ToHexString(SHA256.HashData(dati)).Equals(f.sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            // Written to a .part file and then moved, so the final path never holds a partial
            // image.
            Directory.CreateDirectory(Path.GetDirectoryName(percorso)!);
            string tmp = percorso + ".part";
            await System.IO.File.WriteAllBytesAsync(tmp, dati);
            System.IO.File.Move(tmp, percorso, true);
            return percorso;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        { return null; }  // rete assente: il chiamante restituisce NotFound, niente log
        finally { Scaricamento.Release(); }
    }
}
