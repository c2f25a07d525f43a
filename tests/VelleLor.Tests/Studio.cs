using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using VelleLor.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelleLor.Tests;

/// <summary>Un VelleLor come lo avvia il programma (StudioServer.Crea), su una porta libera di
/// loopback e con una cartella dati temporanea; si parla con lui in HTTP.</summary>
public sealed class Studio : IAsyncDisposable
{
    public string Dati { get; }
    public HttpClient Http { get; }
    public CookieContainer Biscotti { get; } = new();
    private readonly WebApplication _app;

    private Studio(string dati, WebApplication app, int porta)
    {
        Dati = dati;
        _app = app;
        // Redirects are not followed, so a test sees the redirect status itself. Cookies land in
        // Biscotti, which keeps a login across requests.
        Http = new HttpClient(new HttpClientHandler { CookieContainer = Biscotti, AllowAutoRedirect = false })
        { BaseAddress = new Uri($"http://127.0.0.1:{porta}") };
    }

    /// <summary>
    /// Port 0 makes the OS pick a free loopback port. The listener is stopped so the server can
    /// bind that port.
    /// </summary>
    public static int PortaLibera()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>In demo (il file versione-demo nella cartella dati) tutto è aperto tranne la grafica.</summary>
    public static async Task<Studio> Avvia(bool demo = true)
    {
        // The stub starts first so its environment variables are set before the server is created.
        Sostituto.Avvia();
        // A fresh folder per test, so no data carries over between tests.
        var dati = Path.Combine(Path.GetTempPath(), "vellelor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dati);
        if (demo) File.WriteAllText(Path.Combine(dati, "versione-demo"), "");
        var porta = PortaLibera();
        var app = StudioServer.Crea(new[] { "--Logging:LogLevel:Default=Warning" }, dati, porta);
        await app.StartAsync();
        // senza demo e senza chiave la licenza passa da "avvio" ad "accedi": si aspetta che lo dica
        for (var i = 0; !demo && Licenza.Stato != "accedi" && i < 200; i++) await Task.Delay(25);
        return new Studio(dati, app, porta);
    }

    /// <summary>Apre la licenza con una risposta propria del test al server delle licenze (il sostituto
    /// rifiuta sempre): un piccolo server qui dentro risponde a /licenza/accedi e /licenza/sessione/apri.</summary>
    public async Task ApriLicenza()
    {
        var porta = PortaLibera();
        var b = WebApplication.CreateBuilder(new[] { "--Logging:LogLevel:Default=Warning" });
        b.WebHost.UseUrls($"http://127.0.0.1:{porta}");
        await using var licenza = b.Build();
        // Every POST under /licenza/ gets the same token and session.
        licenza.MapPost("/licenza/{**resto}", () => Results.Ok(new { token = "MS-TESTT-TESTT-TESTT-TESTT", sessione = "sessione-di-prova" }));
        await licenza.StartAsync();
        Environment.SetEnvironmentVariable("VELLELOR_API", $"http://127.0.0.1:{porta}");
        try
        {
            var (stato, j) = await Post("/api/licenza/accedi", new { email = "agenzia@example.it", password = "prova" });
            Assert.Equal("ok", j.S("stato"));
        }
        finally { Environment.SetEnvironmentVariable("VELLELOR_API", Sostituto.Avvia()); }
    }

    public async Task<(HttpStatusCode stato, JsonElement json)> Manda(HttpMethod metodo, string percorso, object? corpo = null)
    {
        using var msg = new HttpRequestMessage(metodo, percorso);
        // Content that is already HttpContent (e.g. a form) is sent unchanged; anything else is
        // sent as JSON.
        if (corpo is HttpContent c) msg.Content = c;
        else if (corpo is not null)
        {
            msg.Content = JsonContent.Create(corpo);
            await msg.Content.LoadIntoBufferAsync();   // con la lunghezza, come fa il browser
        }
        using var r = await Http.SendAsync(msg);
        var testo = await r.Content.ReadAsStringAsync();
        JsonElement j = default;
        // An empty or non-JSON body leaves j as default (Undefined kind). Clone keeps the element
        // usable after the document is gone.
        try { j = JsonDocument.Parse(testo).RootElement.Clone(); } catch (JsonException) { }
        return (r.StatusCode, j);
    }

    public Task<(HttpStatusCode stato, JsonElement json)> Get(string p) => Manda(HttpMethod.Get, p);
    /// <summary>
    /// A POST with no body still sends {}.
    /// </summary>
    public Task<(HttpStatusCode stato, JsonElement json)> Post(string p, object? corpo = null) => Manda(HttpMethod.Post, p, corpo ?? new { });
    public Task<(HttpStatusCode stato, JsonElement json)> Put(string p, object corpo) => Manda(HttpMethod.Put, p, corpo);

    /// <summary>Una pratica nuova; torna il suo id.</summary>
    public async Task<string> Pratica(object? corpo = null)
    {
        var (stato, j) = await Post("/api/pratiche", corpo ?? new { cognome = "Rossi", nome = "Mario" });
        Assert.Equal(HttpStatusCode.Created, stato);
        return j.GetProperty("id").GetString()!;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Pooled SQLite connections keep the database file open; clearing them lets the folder be
        // deleted. A delete that still fails is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dati, true); } catch (IOException) { }
    }
}

/// <summary>Il sostituto di EvviRia (stubs/EvviRia) in questo processo: VelleLor lo trova con le sue variabili.</summary>
public static class Sostituto
{
    /// <summary>
    /// One stub per process, started on first use and shared by every Studio; tests run one at a
    /// time because these variables are process-wide.
    /// </summary>
    private static readonly Lazy<string> Indirizzo = new(() =>
    {
        var porta = Studio.PortaLibera();
        var app = EvviRia.EvviRiaLocale.Crea(new[] { "--Logging:LogLevel:Default=Warning" }, porta);
        app.StartAsync().GetAwaiter().GetResult();
        var u = $"http://127.0.0.1:{porta}";
        Environment.SetEnvironmentVariable("VELLELOR_API", u);
        Environment.SetEnvironmentVariable("EVVIRIA_CDN", u);
        Environment.SetEnvironmentVariable("EVVIRIA_ASSISTENTE", u + "/assistente/api/guida");
        return u;
    });

    public static string Avvia() => Indirizzo.Value;
}

public static class Json
{
    /// <summary>
    /// Null when the key is missing or its value is not a string.
    /// </summary>
    public static string? S(this JsonElement j, string k) =>
        j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public static string? Campo(this JsonElement j, string k) => j.GetProperty("campi").S(k);

    /// <summary>I dati che il server ha messo nella pagina al posto di __DATI__.</summary>
    public static JsonElement Dati(string html)
    {
        // 13 is the length of "const DATI = "; the JSON runs from there up to the first ";\n".
        var a = html.IndexOf("const DATI = ", StringComparison.Ordinal) + 13;
        return JsonDocument.Parse(html[a..html.IndexOf(";\n", a, StringComparison.Ordinal)]).RootElement.Clone();
    }
}
