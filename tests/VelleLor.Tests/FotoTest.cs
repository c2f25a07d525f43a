/*
 * Checks a pratica's photos over HTTP. The first upload becomes the main photo, and another photo
 * can be made main. Deleting the main one hands the role back. Non-photo files and missing
 * pratiche are refused.
 */
using System.Net;

namespace VelleLor.Tests;

public class FotoTest
{
    /// <summary>
    /// Every upload is named foto.bin and has no content type set, so these checks depend only on
    /// the leading bytes.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 };
    private static readonly byte[] Jpg = { 0xFF, 0xD8, 0xFF, 0xE0, 2 };

    private static MultipartFormDataContent Foto(byte[] b, string campo = "foto")
    {
        var f = new MultipartFormDataContent();
        f.Add(new ByteArrayContent(b), campo, "foto.bin");
        return f;
    }

    [Fact]
    public async Task La_prima_foto_e_la_principale_e_chi_la_toglie_passa_alla_prossima()
    {
        await using var s = await Studio.Avvia();
        var id = await s.Pratica();
        var (stato, prima) = await s.Post($"/api/pratiche/{id}/foto", Foto(Png));
        Assert.Equal(HttpStatusCode.Created, stato);
        Assert.True(prima.GetProperty("principale").GetBoolean());
        var (_, seconda) = await s.Post($"/api/pratiche/{id}/foto", Foto(Jpg));
        Assert.False(seconda.GetProperty("principale").GetBoolean());

        var (_, elenco) = await s.Get($"/api/pratiche/{id}/foto");
        Assert.Equal(new[] { true, false }, elenco.EnumerateArray().Select(f => f.GetProperty("principale").GetBoolean()));
        Assert.Equal(Jpg, await s.Http.GetByteArrayAsync(seconda.S("url")));

        // Making the second photo main shows in foto_url. Deleting it gives 204, after which the
        // first photo is main again, the count drops to one and the deleted file's URL answers
        // 404.
        await s.Post($"/api/foto/{seconda.S("id")}/principale");
        Assert.EndsWith(seconda.S("id")!, (await s.Get("/api/pratiche/" + id)).json.S("foto_url"));
        Assert.Equal(HttpStatusCode.NoContent, (await s.Manda(HttpMethod.Delete, "/api/foto/" + seconda.S("id"))).stato);
        var (_, p) = await s.Get("/api/pratiche/" + id);
        Assert.Equal(prima.S("id"), p.S("foto_principale"));
        Assert.Equal(1, p.GetProperty("foto_totali").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync(seconda.S("url"))).StatusCode);

        var (rifiutata, j) = await s.Post($"/api/pratiche/{id}/foto", Foto("GIF89a"u8.ToArray()));
        Assert.Equal(HttpStatusCode.BadRequest, rifiutata);
        Assert.Equal("Il file non è una foto JPG, PNG o WEBP", j.S("errore"));
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/api/pratiche/nessuna/foto", Foto(Png))).stato);
    }
}
