/*
 * Checks that a sala holds at most one pratica at a time. It can be freed, and it frees itself
 * when its pratica is concluded. Concluded pratiche and those with a past funeral are refused. The
 * second test uploads, lists and deletes entrance slides.
 */
using System.Net;

namespace VelleLor.Tests;

public class SaleTest
{
    /// <summary>
    /// Tomorrow's date keeps the assignments clear of the past-funeral check.
    /// </summary>
    private static readonly string Domani = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");

    [Fact]
    public async Task Una_sala_accoglie_una_pratica_alla_volta_e_si_libera()
    {
        await using var s = await Studio.Avvia();
        // A sala without nome gets that field's error.
        Assert.Equal("Scrivi il nome della sala", (await s.Post("/api/sale", new { capienza = "molti" })).json.Campo("nome"));
        var (_, sala) = await s.Post("/api/sale", new { nome = "Sala Rosa", capienza = 40 });
        var sid = sala.S("id");
        var a = await s.Pratica(new { cognome = "Rossi", nome = "Mario", funerale_data = Domani });
        var b = await s.Pratica(new { cognome = "Neri", nome = "Anna", funerale_data = Domani });

        Assert.Equal(HttpStatusCode.OK, (await s.Post($"/api/sale/{sid}/assegna", new { pratica_id = a })).stato);
        var (stato, j) = await s.Post($"/api/sale/{sid}/assegna", new { pratica_id = b });
        // A second pratica on an occupied sala gets Conflict, and a keeps its place.
        Assert.Equal(HttpStatusCode.Conflict, stato);
        Assert.Equal("Sala Rosa", (await s.Get("/api/pratiche/" + a)).json.S("sala"));
        // Freeing the sala lets b take it.
        await s.Post($"/api/sale/{sid}/libera");
        Assert.Equal(HttpStatusCode.OK, (await s.Post($"/api/sale/{sid}/assegna", new { pratica_id = b })).stato);

        // una pratica conclusa lascia la sala da sola
        await s.Put("/api/pratiche/" + b, new { stato = "conclusa" });
        var (_, sale) = await s.Get("/api/sale");
        // Concluding b empties the sala without any call to libera.
        Assert.False(sale[0].GetProperty("occupata").GetBoolean());
        (stato, j) = await s.Post($"/api/sale/{sid}/assegna", new { pratica_id = b });
        Assert.Equal("La pratica è conclusa: riaprila per metterla in sala", j.S("errore"));
        // A pratica whose funeral was yesterday cannot be assigned.
        var ieri = await s.Pratica(new { cognome = "Verdi", nome = "Ugo", funerale_data = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") });
        (stato, j) = await s.Post($"/api/sale/{sid}/assegna", new { pratica_id = ieri });
        Assert.StartsWith("Il funerale di questa pratica è già passato", j.S("errore"));
    }

    [Fact]
    public async Task Le_slide_dell_ingresso()
    {
        await using var s = await Studio.Avvia();
        // Bytes sent under the immagine field. The served file must match them byte for byte.
        var f = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 5 }), "immagine", "slide.jpg" } };
        var (stato, j) = await s.Post("/api/slide", f);
        Assert.Equal(HttpStatusCode.Created, stato);
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 5 }, await s.Http.GetByteArrayAsync(j.S("url")));
        Assert.Equal(1, (await s.Get("/api/slide")).json.GetArrayLength());
        var brutta = new MultipartFormDataContent { { new ByteArrayContent("ciao"u8.ToArray()), "immagine", "x.txt" } };
        // Text bytes with a .txt name are refused as a slide.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/api/slide", brutta)).stato);
        Assert.Equal(HttpStatusCode.NoContent, (await s.Manda(HttpMethod.Delete, "/api/slide/" + j.S("id"))).stato);
        Assert.Equal(0, (await s.Get("/api/slide")).json.GetArrayLength());
        // Deleting the slide also removes its served file.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync(j.S("url"))).StatusCode);
    }
}
