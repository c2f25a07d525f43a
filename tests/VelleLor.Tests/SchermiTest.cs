/*
 * Walks a screen through pairing. The agency asks for a six-digit code tied to a sala, and a
 * separate client redeems it once, receives a cookie, then reads the data for that sala. Retyping
 * the screen as totem widens its data to both sale, and deleting the screen revokes the cookie.
 * The agency can also preview any sala's data without pairing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelleLor.Tests;

public class SchermiTest
{
    [Fact]
    public async Task Uno_schermo_si_abbina_col_codice_e_mostra_la_sua_sala()
    {
        await using var s = await Studio.Avvia();
        var (_, sala) = await s.Post("/api/sale", new { nome = "Sala Rosa" });
        var (_, altra) = await s.Post("/api/sale", new { nome = "Sala Blu" });
        // partenza_tipo abitazione is shown on the screen as Casa del defunto.
        var p = await s.Pratica(new { cognome = "Rossi", nome = "Mario", funerale_data = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), funerale_ora = "10:30", partenza_tipo = "abitazione" });
        await s.Post($"/api/sale/{sala.S("id")}/assegna", new { pratica_id = p });

        // A sala-type code without sala_id is refused.
        var (stato, j) = await s.Post("/api/schermi/codice", new { tipo = "sala" });
        Assert.Equal("Scegli la sala", j.S("errore"));
        (_, j) = await s.Post("/api/schermi/codice", new { tipo = "sala", sala_id = sala.S("id") });
        var codice = j.S("codice")!;
        // The code is exactly six digits.
        Assert.Matches("^[0-9]{6}$", codice);

        var biscotti = new CookieContainer();
        using var tv = new HttpClient(new HttpClientHandler { CookieContainer = biscotti }) { BaseAddress = s.Http.BaseAddress };
        // Before pairing the client has no cookie and gets Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await tv.GetAsync("/api/schermi/dati")).StatusCode);
        // The conditional picks a code that is certainly not the real one, so the refusal is
        // guaranteed.
        Assert.Equal(HttpStatusCode.BadRequest, (await tv.PostAsJsonAsync("/api/schermi/abbina", new { codice = "000000" == codice ? "111111" : "000000" })).StatusCode);
        // A space in the middle of the code is tolerated.
        var r = await tv.PostAsJsonAsync("/api/schermi/abbina", new { codice = codice[..3] + " " + codice[3..] });
        Assert.Equal("/schermi/sala.html", (await r.Content.ReadFromJsonAsync<JsonElement>()).S("vai"));
        Assert.NotNull(biscotti.GetCookies(s.Http.BaseAddress!)["studio_schermo"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await tv.PostAsJsonAsync("/api/schermi/abbina", new { codice })).StatusCode);   // una volta sola

        var dati = await tv.GetFromJsonAsync<JsonElement>("/api/schermi/dati");
        // A sala screen sees only its own sala.
        var sale = dati.GetProperty("defunti");
        Assert.Equal(1, sale.GetArrayLength());
        var d = sale[0].GetProperty("defunto");
        Assert.Equal("Rossi", d.S("cognome"));
        Assert.Equal("10:30", d.S("funerale_ora"));
        Assert.Equal("Casa del defunto", d.S("partenza"));

        var (_, elenco) = await s.Get("/api/schermi");
        var id = elenco.GetProperty("schermi")[0].S("id");
        Assert.Equal(HttpStatusCode.OK, (await s.Put("/api/schermi/" + id, new { tipo = "totem", nome = "Ingresso" })).stato);
        // Retyped as totem, the same paired screen now lists both sale.
        Assert.Equal(2, (await tv.GetFromJsonAsync<JsonElement>("/api/schermi/dati")).GetProperty("defunti").GetArrayLength());
        Assert.Equal(HttpStatusCode.NoContent, (await s.Manda(HttpMethod.Delete, "/api/schermi/" + id)).stato);
        // Deleting the screen invalidates its cookie.
        Assert.Equal(HttpStatusCode.Unauthorized, (await tv.GetAsync("/api/schermi/dati")).StatusCode);
        // dal PC l'anteprima si guarda senza abbinare
        Assert.Equal("Sala Blu", (await s.Get($"/api/schermi/dati?tipo=sala&sala={altra.S("id")}")).json.GetProperty("defunti")[0].S("nome"));
    }
}
