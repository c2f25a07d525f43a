/*
 * Two tests, each on its own fresh server and data folder, check user access over HTTP. The first
 * covers the gate on /api routes: open with no users, locked once a user exists, passed by a
 * paired screen's cookie, opened by the right PIN, closed again by logout, and blocked after
 * repeated wrong PINs. The second covers field validation and that only an administrator may list
 * or delete users.
 */
using System.Net;
using System.Net.Http.Json;

namespace VelleLor.Tests;

public class UtentiTest
{
    [Fact]
    public async Task La_porta_si_apre_col_pin_giusto_e_lascia_passare_gli_schermi()
    {
        await using var s = await Studio.Avvia();
        var (_, sala) = await s.Post("/api/sale", new { nome = "Sala 1" });
        // The pairing code is asked for while no user exists and everything is still open; after
        // the first user is created this call would get 401.
        var (_, cod) = await s.Post("/api/schermi/codice", new { tipo = "sala", sala_id = sala.S("id") });
        var (stato, _) = await s.Get("/api/pratiche");
        Assert.Equal(HttpStatusCode.OK, stato);   // senza utenti è tutto aperto

        // Creating the first user turns the gate on, and its id is reused by every later login.
        var (_, admin) = await s.Post("/api/utenti", new { nome = "Anna", ruolo = "amministratore", pin = "1234" });
        (stato, _) = await s.Get("/api/pratiche");
        Assert.Equal(HttpStatusCode.Unauthorized, stato);
        (stato, _) = await s.Get("/API/Pratiche");   // le rotte non badano alle maiuscole, la porta nemmeno
        Assert.Equal(HttpStatusCode.Unauthorized, stato);
        Assert.True((await s.Get("/api/accesso")).json.GetProperty("richiesto").GetBoolean());
        (stato, _) = await s.Post("/api/accesso", new { id = admin.S("id"), pin = "9999" });
        Assert.Equal(HttpStatusCode.Unauthorized, stato);

        // uno schermo abbinato (il suo cookie) continua a prendere i dati
        using var tv = new HttpClient(new HttpClientHandler { CookieContainer = new() }) { BaseAddress = s.Http.BaseAddress };
        // The tv client has its own cookie container, so its pairing cookie is kept apart from the
        // studio's cookies.
        Assert.Equal(HttpStatusCode.OK, (await tv.PostAsJsonAsync("/api/schermi/abbina", new { codice = cod.S("codice") })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await tv.GetAsync("/api/schermi/dati")).StatusCode);

        (stato, var j) = await s.Post("/api/accesso", new { id = admin.S("id"), pin = "1234" });
        Assert.Equal(HttpStatusCode.OK, stato);
        // The logged-in name can be read straight from the server's static state because the
        // server runs in this process.
        Assert.Equal("Anna", VelleLor.Server.Licenza.Utente);
        (stato, _) = await s.Get("/api/pratiche");
        Assert.Equal(HttpStatusCode.OK, stato);
        await s.Post("/api/accesso/esci");
        (stato, _) = await s.Get("/api/pratiche");
        Assert.Equal(HttpStatusCode.Unauthorized, stato);

        // dopo cinque PIN sbagliati di fila anche quello giusto aspetta qualche minuto
        for (var i = 0; i < 5; i++) await s.Post("/api/accesso", new { id = admin.S("id"), pin = "000" + i });
        (stato, j) = await s.Post("/api/accesso", new { id = admin.S("id"), pin = "1234" });
        Assert.Equal(HttpStatusCode.TooManyRequests, stato);
        Assert.StartsWith("Troppi tentativi", j.S("errore"));
    }

    [Fact]
    public async Task Gli_utenti_li_gestisce_un_amministratore()
    {
        await using var s = await Studio.Avvia();
        // Every field is invalid, so each of the four gets its own error under "campi".
        var (stato, j) = await s.Post("/api/utenti", new { nome = "", ruolo = "capo", permessi = new[] { "cucina" }, pin = "12" });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.NotNull(j.Campo("nome"));
        Assert.NotNull(j.Campo("ruolo"));
        Assert.NotNull(j.Campo("permessi"));
        Assert.NotNull(j.Campo("pin"));

        // il primo utente è un operatore: finché non c'è un amministratore attivo, chi è entrato ne nomina uno
        var (_, op) = await s.Post("/api/utenti", new { nome = "Luca", ruolo = "operatore", permessi = new[] { "foto" }, pin = "5678" });
        // The operator logs in so that the administrator is created by a logged-in user while no
        // active administrator exists.
        await s.Post("/api/accesso", new { id = op.S("id"), pin = "5678" });
        (stato, var admin) = await s.Post("/api/utenti", new { nome = "Anna", ruolo = "amministratore", pin = "1234" });
        Assert.Equal(HttpStatusCode.Created, stato);
        Assert.DoesNotContain("pin", admin.GetRawText());

        (stato, _) = await s.Get("/api/utenti");
        // The operator's session is still active, so the answer is 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden, stato);
        (stato, _) = await s.Manda(HttpMethod.Delete, "/api/utenti/" + admin.S("id"));
        Assert.Equal(HttpStatusCode.Forbidden, stato);
        await s.Post("/api/accesso", new { id = admin.S("id"), pin = "1234" });
        (stato, _) = await s.Get("/api/utenti");
        Assert.Equal(HttpStatusCode.OK, stato);
    }
}
