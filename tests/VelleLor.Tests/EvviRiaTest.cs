/*
 * Checks the studio features that go through EvviRia, answered here by the local service: licence
 * login, trial keys, the AI bridge, address suggestions, the warehouse proxy, the update check,
 * the saints library and the assistant. Tests save the test key through the settings when a
 * feature needs one, and two of them start the studio with demo off.
 */
using System.Net;
using VelleLor.Server;

namespace VelleLor.Tests;

/// <summary>I lavori che passano dai server EvviRia, qui dal loro sostituto (stubs/EvviRia).</summary>
public class EvviRiaTest
{
    /// <summary>
    /// This key has the right form, but the tests show that it opens neither licences nor trials.
    /// </summary>
    private const string ChiaveDiProva = "MS-AAAAA-BBBBB-CCCCC-DDDDD";

    [Fact]
    public async Task Accesso_alla_licenza_e_chiave_di_prova_rifiutati()
    {
        await using var s = await Studio.Avvia(demo: false);
        // Non-empty credentials are refused by the service, while empty ones get a message asking
        // for both fields.
        var (stato, j) = await s.Post("/api/licenza/accedi", new { email = "agenzia@example.it", password = "segreta" });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Contains("non apre licenze", j.S("errore"));
        (stato, j) = await s.Post("/api/licenza/accedi", new { email = "", password = "" });
        Assert.Equal("Scrivi email e password", j.S("errore"));

        (stato, j) = await s.Post("/api/prova/chiave", new { chiave = "MS-123" });
        Assert.StartsWith("La chiave ha questa forma", j.S("errore"));
        (stato, j) = await s.Post("/api/prova/chiave", new { chiave = ChiaveDiProva.ToLowerInvariant() });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Contains("non apre licenze né prove", j.S("errore"));
        (_, j) = await s.Post("/api/prova/controlla");
        Assert.StartsWith("Collega il programma a EvviRia", j.S("errore"));   // nessuna chiave salvata
    }

    [Fact]
    public async Task Il_ponte_AI_vuole_la_chiave()
    {
        await using var s = await Studio.Avvia();
        var (stato, _) = await s.Get("/api/ai/stato");
        // Without a saved key the AI status answers 412, and a malformed key is refused when the
        // settings are saved.
        Assert.Equal(HttpStatusCode.PreconditionFailed, stato);
        (stato, _) = await s.Put("/api/impostazioni", new { evviria_chiave = "MS-12" });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        await s.Put("/api/impostazioni", new { evviria_chiave = ChiaveDiProva });
        (stato, var j) = await s.Get("/api/ai/stato");
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.True(j.GetProperty("saldo").GetDecimal() >= 0);
        (stato, _) = await s.Post("/api/ai/ritocco", new { foto = "x" });
        Assert.Equal(HttpStatusCode.Forbidden, stato);   // in demo il ritocco è bloccato
        (stato, _) = await s.Post("/api/ai/prova-chiave", new { chiave = "" });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
    }

    [Fact]
    public async Task Suggerimenti_degli_indirizzi()
    {
        await using var s = await Studio.Avvia();
        var (_, j) = await s.Get("/api/indirizzi?q=Via%20Garibaldi");
        Assert.Equal(0, j.GetProperty("suggerimenti").GetArrayLength());
        Assert.NotNull(j.S("errore"));   // senza chiave: il campo resta da scrivere a mano
        await s.Put("/api/impostazioni", new { evviria_chiave = ChiaveDiProva });
        (_, j) = await s.Get("/api/indirizzi?q=Via%20Garibaldi");
        // With the key set, the query Via Garibaldi gets suggestions whose first entry starts with
        // the street name and a comma.
        Assert.StartsWith("Via Garibaldi,", j.GetProperty("suggerimenti")[0].S("indirizzo"));
        (_, j) = await s.Get("/api/indirizzi?q=Via");
        Assert.Equal(0, j.GetProperty("suggerimenti").GetArrayLength());
        Assert.Null(j.S("errore"));   // troppo corto: non si chiede nemmeno
    }

    [Fact]
    public async Task Il_magazzino_passa_con_le_etichette_del_registro()
    {
        await using var s = await Studio.Avvia();
        // Warehouse routes answer 412 until a key is saved. Here the key is saved together with a
        // sede id, and a user is logged in.
        var (stato, _) = await s.Get("/api/gestionale/ricambi");
        Assert.Equal(HttpStatusCode.PreconditionFailed, stato);
        await s.Put("/api/impostazioni", new { evviria_chiave = ChiaveDiProva, sede_id = "sede-7" });
        var (_, u) = await s.Post("/api/utenti", new { nome = "Anna Bianchi", ruolo = "amministratore", pin = "1234" });
        await s.Post("/api/accesso", new { id = u.S("id"), pin = "1234" });
        (stato, var j) = await s.Post("/api/gestionale/ricambi/5?vista=breve", new { quantita = 2 });
        Assert.Equal(HttpStatusCode.OK, stato);
        // The service echoes back what the proxy forwarded: the method, the path without /api, the
        // query string, the user's name, the sede, the key as Bearer and the body as raw JSON.
        Assert.Equal("POST", j.S("metodo"));
        Assert.Equal("/gestionale/ricambi/5", j.S("percorso"));
        Assert.Equal("?vista=breve", j.S("query"));
        Assert.Equal("Anna Bianchi", j.S("utente"));
        Assert.Equal("sede-7", j.S("sede"));
        Assert.Equal(ChiaveDiProva, j.S("bearer"));
        Assert.Equal("""{"quantita":2}""", j.S("corpo"));
    }

    [Fact]
    public async Task Il_controllo_degli_aggiornamenti_legge_la_versione()
    {
        // A demo studio reports no update. A non-demo studio reads version 1.1.0 and the installer
        // file name from the service.
        await using (var demo = await Studio.Avvia())
            Assert.False((await demo.Get("/api/aggiornamento")).json.GetProperty("disponibile").GetBoolean());
        await using var s = await Studio.Avvia(demo: false);
        var (stato, j) = await s.Get("/api/aggiornamento");
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.Equal("1.1.0", j.S("ultima"));
        Assert.True(j.GetProperty("disponibile").GetBoolean());
        Assert.Equal("VelleLor-Aggiornamento-1.1.0.exe", j.S("file"));
        Assert.False(j.GetProperty("aggiornabile").GetBoolean());   // l'installazione è solo per Windows
    }

    [Fact]
    public async Task La_libreria_dei_santi_si_sincronizza_e_si_serve()
    {
        await using var s = await Studio.Avvia();
        // Runs the library sync directly on a Database over the studio's data folder, then checks
        // over HTTP that all three entries are present.
        await LibreriaSanti.Sincronizza(new Database(s.Dati));
        var (_, j) = await s.Get("/api/libreria/stato");
        Assert.Equal(3, j.GetProperty("voci").GetInt32());
        Assert.Equal(3, j.GetProperty("presenti").GetInt32());
        // Files are served under /media/libreria/santi/{key}/{name}. Foto.Estensione checks the
        // content by its bytes, and an unknown file name gives 404.
        var png = await s.Http.GetByteArrayAsync("/media/libreria/santi/san-pio-3/colorata.png");
        Assert.Equal(".png", Foto.Estensione(png));
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/media/libreria/santi/san-pio-3/altro.png")).StatusCode);
    }

    [Fact]
    public async Task L_assistente_risponde_alla_conversazione()
    {
        await using var s = await Studio.Avvia();
        // The answer contains the user's question, and the check relies on that.
        var (stato, j) = await s.Post("/api/guida/chat", new { messaggi = new[] { new { ruolo = "utente", testo = "Come creo una pratica?" } } });
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.Contains("Come creo una pratica?", j.S("testo"));
        (stato, j) = await s.Post("/api/guida/chat", new { messaggi = new[] { new { testo = new string('a', 61_000) } } });
        // A single message of 61,000 characters makes the conversation too long, so it is refused
        // with 400.
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Equal("Conversazione troppo lunga", j.S("errore"));
    }
}
