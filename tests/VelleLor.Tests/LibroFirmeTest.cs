/*
 * Exercises the guest book end to end. A sala holding a pratica set for tomorrow is paired, by
 * code, with a separate cookie-keeping client that acts as the tablet; that client reads the book
 * and posts signatures. The tablet flow checks the required signature, dedup by client_uuid and
 * refusal of a non-PNG data URL. The agency flow stores a message first and signs it exactly once
 * later. Finally the phrase list is replaced, deduplicated and length-checked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelleLor.Tests;

public class LibroFirmeTest
{
    /// <summary>
    /// PNG data URL used as the signature by both the tablet and the agency posts.
    /// </summary>
    private const string Firma = "data:image/png;base64,iVBORw0KGgo=";

    [Fact]
    public async Task Il_libro_firme_dal_tablet_e_dall_agenzia()
    {
        await using var s = await Studio.Avvia();
        var (_, sala) = await s.Post("/api/sale", new { nome = "Sala Rosa" });
        // The funeral is set for tomorrow because assigning a pratica whose funeral has passed is
        // refused.
        var p = await s.Pratica(new { cognome = "Rossi", nome = "Mario", funerale_data = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") });
        await s.Post($"/api/sale/{sala.S("id")}/assegna", new { pratica_id = p });
        // Pairing code of type libro bound to this sala. The tablet redeems it below.
        var (_, cod) = await s.Post("/api/schermi/codice", new { tipo = "libro", sala_id = sala.S("id") });
        // A client with its own cookie container, so the pairing cookie stays with the tablet and
        // never reaches s.Http.
        using var tablet = new HttpClient(new HttpClientHandler { CookieContainer = new() }) { BaseAddress = s.Http.BaseAddress };
        await tablet.PostAsJsonAsync("/api/schermi/abbina", new { codice = cod.S("codice") });

        var libro = await tablet.GetFromJsonAsync<JsonElement>("/api/libro/dati");
        Assert.Equal(p, libro.GetProperty("pratica").S("id"));
        // The book data carries 10 phrases before any are set through /api/frasi.
        Assert.Equal(10, libro.GetProperty("frasi").GetArrayLength());

        // A post without firma returns a field error instead of storing an entry.
        var senza = await tablet.PostAsJsonAsync("/api/libro/firme", new { pratica_id = p, nome = "Anna" });
        Assert.Equal("Per favore firma prima di inviare", (await senza.Content.ReadFromJsonAsync<JsonElement>()).Campo("firma"));
        var r = await tablet.PostAsJsonAsync("/api/libro/firme", new { pratica_id = p, nome = "Anna Neri", messaggio = "Riposa in pace", firma = Firma, client_uuid = "u-1" });
        Assert.Equal(HttpStatusCode.Created, r.StatusCode);
        var id = (await r.Content.ReadFromJsonAsync<JsonElement>()).S("id");
        // The same client_uuid returns the first id with deduped true, so a retried submit is
        // stored only once.
        r = await tablet.PostAsJsonAsync("/api/libro/firme", new { pratica_id = p, nome = "Anna Neri", firma = Firma, client_uuid = "u-1" });
        var ripetuto = await r.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(id, ripetuto.S("id"));
        Assert.True(ripetuto.GetProperty("deduped").GetBoolean());
        // A JPEG data URL is refused, so the check looks at the image type, not just the data URL
        // form.
        r = await tablet.PostAsJsonAsync("/api/libro/firme", new { pratica_id = p, nome = "Ugo", firma = "data:image/jpeg;base64,AAA" });
        Assert.Equal("Firma non valida", (await r.Content.ReadFromJsonAsync<JsonElement>()).Campo("firma"));

        // il messaggio dell'agenzia, firmato dopo
        var (stato, ag) = await s.Post($"/api/pratiche/{p}/firme", new { nome = "Colleghi di lavoro", messaggio = "Con affetto" });
        Assert.Equal(HttpStatusCode.Created, stato);
        // Signing the agency entry returns NoContent. Signing it again returns NotFound, so an
        // entry can be signed only once.
        Assert.Equal(HttpStatusCode.NoContent, (await s.Post($"/api/libro/firme/{ag.S("id")}/firma", new { firma = Firma })).stato);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post($"/api/libro/firme/{ag.S("id")}/firma", new { firma = Firma })).stato);
        var (_, firme) = await s.Get($"/api/pratiche/{p}/firme");
        // Entries come back in creation order, tablet first and then agency, and both have
        // firmata_at set.
        Assert.Equal(new (string?, bool)[] { ("tablet", true), ("agenzia", true) },
            firme.EnumerateArray().Select(f => (f.S("origine"), f.S("firmata_at") is not null)));
        // firme_totali is 2: the deduped repeat and the refused posts added nothing.
        Assert.Equal(2, (await s.Get("/api/pratiche/" + p)).json.GetProperty("firme_totali").GetInt32());

        // Blank and repeated phrases are dropped and first occurrences keep their order, so four
        // inputs leave two.
        var (_, frasi) = await s.Put("/api/frasi", new[] { "Ciao", " ", "Ciao", "Addio" });
        Assert.Equal(new[] { "Ciao", "Addio" }, frasi.EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(2, (await s.Get("/api/frasi")).json.GetArrayLength());
        // A single 256-character phrase makes the whole PUT fail.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Put("/api/frasi", new[] { new string('x', 256) })).stato);
    }
}
