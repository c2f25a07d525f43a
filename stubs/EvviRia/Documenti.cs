// SOSTITUTO LOCALE (stand-in) del servizio documenti di EvviRia: non legge i moduli e non ha AI.
// Analisi: la pagina (l'immagine caricata, o una pagina bianca) con poche righe e una casella messe
// in modo regolare; compilazione e firma: un PDF semplice con i valori; OCR: campi vuoti.
// Più la copia dei modelli moduli tra i PC (in memoria), come la tiene il VPS.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvviRia;

public static class Documenti
{
    // I dati della pratica che un modulo può prendere, e quelli di una persona indicata sul modulo.
    private static readonly (string, string)[] CampiPratica =
    {
        ("pratica.cognome", "Cognome del defunto"), ("pratica.nome", "Nome del defunto"), ("pratica.sesso", "Sesso"),
        ("pratica.data_nascita", "Data di nascita"), ("pratica.luogo_nascita", "Luogo di nascita"),
        ("pratica.provincia_nascita", "Provincia di nascita"), ("pratica.codice_fiscale", "Codice fiscale"),
        ("pratica.stato_civile", "Stato civile"), ("pratica.residenza_indirizzo", "Indirizzo di residenza"),
        ("pratica.residenza_comune", "Comune di residenza"), ("pratica.data_decesso", "Data del decesso"),
        ("pratica.ora_decesso", "Ora del decesso"), ("pratica.luogo_decesso", "Luogo del decesso"),
        ("pratica.comune_decesso", "Comune del decesso"), ("pratica.funerale_data", "Data del funerale"),
        ("pratica.funerale_ora", "Ora del funerale"), ("pratica.chiesa", "Chiesa"), ("pratica.destinazione", "Destinazione"),
        ("pratica.sepoltura", "Sepoltura"), ("pratica.numero", "Numero della pratica"),
        ("pratica.dichiarante_cognome", "Cognome del dichiarante"), ("pratica.dichiarante_nome", "Nome del dichiarante"),
        ("pratica.dichiarante_parentela", "Parentela del dichiarante"), ("agenzia.nome", "Agenzia"),
        ("personale.direttore.cognome_nome", "Direttore tecnico"), ("personale.direttore.qualifica", "Qualifica del direttore"),
        ("personale.direttore.luogo_nascita", "Luogo di nascita del direttore"), ("personale.direttore.data_nascita", "Data di nascita del direttore"),
        ("personale.direttore.attestato", "Attestato del direttore"), ("personale.incaricato.cognome_nome", "Incaricato dell'istanza"),
        ("personale.dichiarante_verbale.cognome_nome", "Dichiarante del verbale"), ("personale.mezzi", "Mezzi"),
    };
    private static readonly (string, string)[] CampiSoggetto =
    {
        ("cognome_nome", "Cognome e nome"), ("luogo_nascita", "Luogo di nascita"), ("data_nascita", "Data di nascita"),
        ("residenza", "Residenza"), ("parentela", "Parentela"), ("documento", "Documento d'identità"),
    };

    private static object Voci((string, string)[] v) => v.Select(x => new { chiave = x.Item1, etichetta = x.Item2 });

    public static void Registra(WebApplication app)
    {
        app.MapGet("/documenti/campi", () => Results.Ok(new { campi = Voci(CampiPratica), campi_soggetto = Voci(CampiSoggetto) }));

        app.MapPost("/documenti/analizza", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var file = form.Files.GetFile("file");
            byte[] caricato = Array.Empty<byte>();
            if (file is not null) { using var ms = new MemoryStream(); await file.CopyToAsync(ms); caricato = ms.ToArray(); }
            var misure = Fogli.Misure(caricato);
            var (l, a) = misure ?? (595, 842);
            var pagina = misure is null ? Fogli.PaginaBianca(l, a) : caricato;
            // righe ogni ottavo di pagina e una casella in fondo per la firma
            var righe = Enumerable.Range(1, 5).Select(i => new { id = "R" + i, x1 = l / 10, x2 = l * 9 / 10, y = a * (i + 1) / 8 });
            var caselle = new[] { new { id = "C1", x = l / 2, y = a * 7 / 8, w = l * 2 / 5, h = a / 16 } };
            return Results.Ok(new
            {
                pagina_png = Convert.ToBase64String(pagina),
                analisi_jpg = Convert.ToBase64String(pagina),
                struttura = new { larghezza = l, altezza = a, righe, caselle, contesto = $"{form["nome"]}: {form["descrizione"]}" },
                mappa = new { soggetti = Array.Empty<object>(), liberi = Array.Empty<object>(), elementi = Array.Empty<object>() },
                chat = new[] { new { ruolo = "agente", testo = $"Ho preparato {righe.Count()} righe e {caselle.Length} casella: collega tu ogni riga al suo dato." } },
            });
        });

        app.MapPost("/documenti/mappa", (JsonObject d) => Results.Ok(d));

        app.MapPost("/documenti/chat", (JsonObject d) =>
        {
            var mappa = d["mappa"]?.DeepClone() ?? new JsonObject();
            var collegati = (mappa["elementi"] as JsonArray)?.Count(e => e?["campo"] is not null) ?? 0;
            var risposta = $"Sono il sostituto locale del servizio: non leggo il modulo. Ora {collegati} elementi sono collegati a un dato; "
                           + "gli altri collegali dall'elenco accanto a ogni riga.";
            var chat = d["chat"] as JsonArray ?? new JsonArray();
            var nuova = new JsonArray(chat.Select(x => x?.DeepClone()).ToArray());
            nuova.Add(new JsonObject { ["ruolo"] = "utente", ["testo"] = d["messaggio"]?.ToString() });
            nuova.Add(new JsonObject { ["ruolo"] = "agente", ["testo"] = risposta });
            return Results.Ok(new JsonObject { ["risposta"] = risposta, ["cambiati"] = new JsonArray(), ["mappa"] = mappa, ["chat"] = nuova });
        });

        app.MapPost("/documenti/valori", (JsonObject d) =>
        {
            var valori = new JsonObject();
            foreach (var (k, v) in d["pratica"] as JsonObject ?? new JsonObject())
                if (k != "_personale" && v is JsonValue) valori["pratica." + k] = Data(v.ToString());
            foreach (var (k, v) in d["dati_moduli"] as JsonObject ?? new JsonObject())
                valori[k] = v?.ToString();
            valori["agenzia.nome"] = d["agenzia"]?.ToString();
            var pers = d["pratica"]?["_personale"];
            foreach (var ruolo in new[] { "direttore", "incaricato", "dichiarante_verbale" })
                if (pers?[ruolo] is JsonObject p)
                {
                    foreach (var (k, v) in p) valori[$"personale.{ruolo}.{k}"] = Data(v?.ToString());
                    valori[$"personale.{ruolo}.attestato"] = $"{p["attestato_ente"]} {Data(p["attestato_data"]?.ToString())}".Trim();
                }
            valori["personale.mezzi"] = pers?["mezzi_testo"]?.ToString();
            return Results.Ok(new { valori });
        });

        app.MapPost("/documenti/compila", (JsonObject d) =>
        {
            if (d["formato"]?.ToString() == "png")
                return Results.Ok(new { pagine = new[] { d["pagina_png"]?.ToString() }, firmatari = Firmatari(d) });
            return Results.File(Fogli.Pdf("Modulo compilato", Righe(d)), "application/pdf");
        });

        app.MapPost("/documenti/firma", (JsonObject d) =>
        {
            var firme = d["firme"] as JsonObject ?? new JsonObject();
            var mancano = Firmatari(d).Where(f => firme[f.id]?.ToString() is not { Length: > 0 }).Select(f => f.nome).ToList();
            if (mancano.Count > 0) return Results.Json(new { errore = "Manca la firma: " + string.Join(", ", mancano) }, statusCode: 422);
            var righe = Righe(d).ToList();
            righe.Add("");
            righe.AddRange(Firmatari(d).Select(f => $"Firmato da {f.nome} il {DateTime.Now:dd/MM/yyyy HH:mm} su {d["dispositivo"]}"));
            righe.Add($"Pratica {d["pratica_numero"]} · {d["agenzia"]} · operatore {d["operatore"]}");
            return Results.File(Fogli.Pdf(d["nome_modello"]?.ToString() ?? "Modulo firmato", righe), "application/pdf");
        });

        foreach (var percorso in new[] { "/documenti/anteprima-modello", "/documenti/stampa-modello" })
            app.MapPost(percorso, (JsonObject d) => Results.File(Fogli.Pdf($"Modello {d["modello"]} (versione {d["versione"]})",
                (d["mappa"]?["elementi"] as JsonArray ?? new JsonArray()).Select(e => $"{e?["id"]}: {e?["campo"] ?? "(libero)"}")), "application/pdf"));

        // lettura dei documenti: qui non si legge niente, i campi tornano vuoti
        app.MapPost("/ocr/documento", () => Results.Ok(new
        {
            campi = new { cognome = "", nome = "", data_nascita = "", luogo_nascita = "", codice_fiscale = "", documento_numero = "" },
            soggetto = new { cognome_nome = "", luogo_nascita = "", data_nascita = "", residenza = "", documento = "" },
        }));
        app.MapPost("/ocr/delega", () => Results.Ok(new { campi = new { dichiarante_cognome = "", dichiarante_nome = "", dichiarante_parentela = "" } }));

        Modelli(app);
    }

    private static string? Data(string? s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : s;

    // Chi firma: le caselle collegate a "firma.X"; X è un soggetto della mappa (o l'agenzia).
    private sealed record Firmatario(string id, string nome);

    private static List<Firmatario> Firmatari(JsonObject d)
    {
        var soggetti = d["mappa"]?["soggetti"] as JsonArray ?? new JsonArray();
        return (d["mappa"]?["elementi"] as JsonArray ?? new JsonArray())
            .Select(e => e?["campo"]?.ToString()).Where(c => c is not null && c.StartsWith("firma.")).Select(c => c![6..]).Distinct()
            .Select(id => new Firmatario(id, soggetti.FirstOrDefault(s => s?["id"]?.ToString() == id)?["nome"]?.ToString() ?? (id == "agenzia" ? "Agenzia" : id)))
            .ToList();
    }

    // Una riga per elemento collegato: "R3 pratica.cognome: Rossi".
    private static IEnumerable<string> Righe(JsonObject d)
    {
        var valori = d["valori"] as JsonObject ?? new JsonObject();
        foreach (var e in d["mappa"]?["elementi"] as JsonArray ?? new JsonArray())
        {
            var campo = e?["campo"]?.ToString();
            if (campo is null || campo.StartsWith("firma.")) continue;
            var parti = campo.Split('.');
            var valore = parti[0] switch
            {
                "soggetto" when parti.Length == 3 => d["soggetti"]?[parti[1]]?[parti[2]]?.ToString(),
                "libero" => (d["aggiuntivi"] as JsonArray)?.FirstOrDefault(a => a?["id"]?.ToString() == parti[^1])?["testo"]?.ToString(),
                _ => valori[campo]?.ToString(),
            };
            yield return $"{campo}: {valore}";
        }
        yield return $"Pratica {d["pratica_id"]}, modello {d["modello"]} versione {d["versione"]}";
    }

    // ---------------- i modelli moduli di tutti i PC (in memoria) ----------------

    private sealed record Modello(string id, JsonObject dati, Dictionary<string, byte[]> file, long revisione);
    private static readonly Dictionary<string, Modello> Archivio = new();
    private static long _revisione;

    private static JsonObject Impronte(Modello m) =>
        new(m.file.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)Convert.ToHexString(SHA256.HashData(f.Value)).ToLowerInvariant())));

    private static void Modelli(WebApplication app)
    {
        app.MapGet("/documenti/modelli", (long? dopo) =>
        {
            lock (Archivio)
                return Results.Ok(new
                {
                    modelli = Archivio.Values.Where(m => m.revisione > (dopo ?? 0)).OrderBy(m => m.revisione).Select(m => new
                    {
                        m.id, m.dati, aggiornato_pc = m.dati["updated_at"]?.ToString(), file = Impronte(m),
                    }).ToList(),
                    revisione = _revisione,
                });
        });
        app.MapPost("/documenti/modelli/{id}", async (string id, HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (JsonNode.Parse(form["dati"].ToString()) is not JsonObject dati) return Results.BadRequest(new { errore = "Dati del modello mancanti" });
            var nuovi = new Dictionary<string, byte[]>();
            foreach (var f in form.Files)
            {
                using var ms = new MemoryStream();
                await f.CopyToAsync(ms);
                nuovi[Path.GetFileName(f.FileName)] = ms.ToArray();
            }
            lock (Archivio)
            {
                var file = Archivio.TryGetValue(id, out var vecchio) ? new Dictionary<string, byte[]>(vecchio.file) : new();
                foreach (var (n, b) in nuovi) file[n] = b;
                var m = Archivio[id] = new Modello(id, dati, file, ++_revisione);
                return Results.Ok(new { esito = "ok", file = Impronte(m) });
            }
        });
        app.MapGet("/documenti/modelli/{id}/{file}", (string id, string file) =>
        {
            lock (Archivio)
                return Archivio.TryGetValue(id, out var m) && m.file.TryGetValue(file, out var b)
                    ? Results.File(b, "application/octet-stream") : Results.NotFound();
        });
    }
}
