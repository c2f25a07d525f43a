/*
 * Reads, normalises and validates agency settings, and uploads logos, against a demo studio. A
 * valid PUT returns the normalised stored values. An invalid PUT returns BadRequest with one
 * message per field. Logos are posted to /api/logo/{kind}, and selecting the themed logo is only
 * accepted once that file exists.
 */
using System.Net;

namespace VelleLor.Tests;

public class ImpostazioniTest
{
    /// <summary>
    /// Wraps the bytes as a multipart part named logo, the field both logo routes read.
    /// </summary>
    private static MultipartFormDataContent Logo(byte[] b)
    {
        var f = new MultipartFormDataContent();
        f.Add(new ByteArrayContent(b), "logo", "logo.png");
        return f;
    }

    [Fact]
    public async Task Impostazioni_e_logo()
    {
        await using var s = await Studio.Avvia();
        var (_, imp) = await s.Get("/api/impostazioni");
        Assert.Equal("Casa Funeraria", imp.S("agenzia_nome"));
        Assert.Equal("classico", imp.S("schermi_stile"));

        // Times are rewritten with an en dash and no spaces, and the agency name is trimmed. For
        // example, 09:00 - 12:30 becomes 09:00–12:30.
        var (stato, j) = await s.Put("/api/impostazioni", new { orario_mattina = "09:00 - 12:30", schermi_stile = "notte", agenzia_nome = " Onoranze Neri " });
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.Equal("09:00–12:30", j.S("orario_mattina"));
        Assert.Equal("Onoranze Neri", j.S("agenzia_nome"));

        (stato, j) = await s.Put("/api/impostazioni", new { schermi_stile = "rosa", orario_pomeriggio = "pomeriggio", agenzia_nome = "", evviria_chiave = "ABC", schermi_logo = "tema", sede_id = "una sede" });
        // All six bad fields are reported in one reply, so validation does not stop at the first
        // fault.
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Equal("Scelta non valida", j.Campo("schermi_stile"));
        Assert.Equal("Scrivi l'orario come 08:00–12:00", j.Campo("orario_pomeriggio"));
        Assert.NotNull(j.Campo("agenzia_nome"));
        Assert.StartsWith("La chiave ha questa forma", j.Campo("evviria_chiave"));
        Assert.Equal("Manca il logo a tema", j.Campo("schermi_logo"));
        Assert.Equal("Sede non valida", j.Campo("sede_id"));

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7 };
        // With no logo uploaded yet, url is null.
        Assert.Null((await s.Get("/api/logo")).json.S("url"));
        (stato, j) = await s.Post("/api/logo/logo", Logo("testo"u8.ToArray()));
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        (stato, _) = await s.Post("/api/logo/logo-tema", Logo(png));
        Assert.Equal(HttpStatusCode.OK, stato);
        // urlTema serves back exactly the uploaded bytes.
        Assert.Equal(png, await s.Http.GetByteArrayAsync((await s.Get("/api/logo")).json.S("urlTema")));
        (stato, j) = await s.Put("/api/impostazioni", new { schermi_logo = "tema" });
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/media/logo")).StatusCode);   // l'originale non c'è
    }
}
