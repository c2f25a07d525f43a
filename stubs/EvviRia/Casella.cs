// SOSTITUTO LOCALE (stand-in) della casella dei telefoni di EvviRia, in memoria: dispositivi e codici
// di abbinamento, utenti, messaggi in attesa con i loro file, esiti, foto e riepilogo mandati dal PC.
// Qui non c'è un telefono: anche il suo lato c'è (POST /casella/messaggi, e rileggere esito e riepilogo).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace EvviRia;

public static class Casella
{
    private sealed class Messaggio
    {
        public required JsonObject Dati;
        public readonly Dictionary<string, byte[]> File = new();
        public JsonNode? Esito;
    }

    private static readonly object Blocco = new();
    private static readonly List<JsonObject> Dispositivi = new();
    private static readonly Dictionary<string, JsonNode?> Utenti = new();
    private static readonly Dictionary<string, Messaggio> Messaggi = new();
    private static readonly Dictionary<string, byte[]> Foto = new();
    private static JsonNode? _riepilogo;

    public static void Registra(WebApplication app)
    {
        // ---- il lato del PC ----
        app.MapGet("/casella/dispositivi", () => { lock (Blocco) return Results.Ok(new { dispositivi = Dispositivi.Select(d => d.DeepClone()).ToList() }); });
        app.MapPost("/casella/abbina", (JsonObject d) =>
        {
            var codice = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
            var disp = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["nome"] = "Telefono da abbinare", ["codice"] = codice,
                ["utente"] = d["utente"]?.DeepClone(), ["revocato"] = false, ["creato"] = DateTime.Now.ToString("s"),
            };
            lock (Blocco) Dispositivi.Add(disp);
            return Results.Ok(new { codice, minuti = 15, utente = d["utente"]?.DeepClone() });
        });
        app.MapPost("/casella/dispositivi/{id}/revoca", (string id) =>
        {
            lock (Blocco)
            {
                var d = Dispositivi.FirstOrDefault(x => x["id"]?.ToString() == id);
                if (d is null) return Results.NotFound(new { errore = "Dispositivo non trovato" });
                d["revocato"] = true;
                return Results.Ok(new { ok = true });
            }
        });
        app.MapPut("/casella/utente", (JsonObject u) => { lock (Blocco) Utenti[u["id"]?.ToString() ?? ""] = u.DeepClone(); return Results.Ok(new { ok = true }); });
        app.MapGet("/casella/messaggi", () =>
        {
            lock (Blocco) return Results.Ok(new { messaggi = Messaggi.Values.Where(m => m.Esito is null).Select(m => m.Dati.DeepClone()).ToList() });
        });
        app.MapPost("/casella/messaggi/{id}/esito", (string id, JsonNode esito) =>
        {
            lock (Blocco)
            {
                if (!Messaggi.TryGetValue(id, out var m)) return Results.NotFound(new { errore = "Messaggio non trovato" });
                m.Esito = esito;
                return Results.Ok(new { ok = true });
            }
        });
        app.MapGet("/casella/messaggi/{id}/file/{nome}", (string id, string nome) =>
        {
            lock (Blocco)
                return Messaggi.TryGetValue(id, out var m) && m.File.TryGetValue(nome, out var b)
                    ? Results.File(b, "application/octet-stream") : Results.NotFound();
        });
        app.MapGet("/casella/foto", () => { lock (Blocco) return Results.Ok(new { foto = Foto.Keys.ToList() }); });
        app.MapPost("/casella/foto/{id}", async (string id, HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            lock (Blocco) Foto[id] = ms.ToArray();
            return Results.Ok(new { ok = true });
        });
        app.MapPut("/casella/riepilogo", (JsonNode r) => { lock (Blocco) _riepilogo = r; return Results.Ok(new { ok = true }); });

        // ---- il lato del telefono ----
        // { tipo, dati, pratica | pratica_app_id, utente_id, dispositivo, file: [{ nome, mime, base64 }] }
        app.MapPost("/casella/messaggi", (JsonObject d) =>
        {
            var m = new Messaggio { Dati = d.DeepClone().AsObject() };
            var id = Guid.NewGuid().ToString();
            m.Dati["id"] = id;
            var file = new JsonArray();
            foreach (var f in d["file"] as JsonArray ?? new JsonArray())
            {
                var nome = Path.GetFileName(f?["nome"]?.ToString() ?? "");
                if (nome.Length == 0) continue;
                m.File[nome] = Convert.FromBase64String(f!["base64"]?.ToString() ?? "");
                file.Add(new JsonObject { ["nome"] = nome, ["mime"] = f["mime"]?.DeepClone() });
            }
            m.Dati["file"] = file;
            lock (Blocco) Messaggi[id] = m;
            return Results.Ok(new { id });
        });
        app.MapGet("/casella/messaggi/{id}/esito", (string id) =>
        {
            lock (Blocco)
                return !Messaggi.TryGetValue(id, out var m) ? Results.NotFound(new { errore = "Messaggio non trovato" })
                    : Results.Ok(new { attesa = m.Esito is null, esito = m.Esito?.DeepClone() });
        });
        app.MapGet("/casella/riepilogo", () => { lock (Blocco) return Results.Ok(_riepilogo?.DeepClone() ?? new JsonObject()); });
    }
}
