/*
 * Drives the graphics endpoints over HTTP against a studio started with demo off and then unlocked
 * through ApriLicenza. The first test saves a main manifesto twice for one pratica, reloads it,
 * adds a linked child, and checks the summary, the served preview file and that a saved format is
 * not written raw into the page. The second covers document templates, prayers and uploaded
 * assets. The third covers memorial card templates, the list of saved manifesti, the family
 * sentence and a protected library saint. Each test starts its own studio, so nothing carries over
 * between tests.
 */
using System.Net;

namespace VelleLor.Tests;

/// <summary>Manifesti, ricordini e le loro risorse: dietro la licenza, che qui apre una risposta del test.</summary>
public class GraficaTest
{
    /// <summary>
    /// Preview sent as a data URL. Later the test slices off the first 22 characters, which is
    /// exactly the text up to and including the comma. It then expects the served file to hold the
    /// decoded remainder.
    /// </summary>
    private const string Anteprima = "data:image/png;base64,iVBORw0KGgoB";

    [Fact]
    public async Task Manifesto_salvato_ricaricato_e_collegato()
    {
        await using var s = await Studio.Avvia(demo: false);
        await s.ApriLicenza();
        var p = await s.Pratica();
        // Both saves omit parent_id and target the same pratica. The second must return the same
        // id, so it overwrites the main record rather than adding one.
        var (_, primo) = await s.Post($"/admin/pratiche/{p}/manifesto", new { canvas_json = "{\"v\":1}", preview = Anteprima, format = "a4p" });
        var id = primo.GetProperty("id").GetInt64();
        var (_, secondo) = await s.Post($"/admin/pratiche/{p}/manifesto", new { canvas_json = "{\"v\":2}", preview = Anteprima, format = "a3p" });
        Assert.Equal(id, secondo.GetProperty("id").GetInt64());   // il principale si aggiorna, non si duplica

        // The load endpoint reports the canvas as dati and the format as formato. Both values come
        // from the second save, which shows it replaced the format as well.
        var (_, caricato) = await s.Get($"/admin/pratiche/{p}/manifesto-load");
        Assert.Equal("{\"v\":2}", caricato.S("dati"));
        Assert.Equal("a3p", caricato.S("formato"));

        // Passing parent_id creates a linked manifesto under the main one instead of replacing it.
        // titolo_collegato is the label the linked list reports back.
        var (_, figlio) = await s.Post($"/admin/pratiche/{p}/manifesto", new { canvas_json = "{}", parent_id = id, titolo_collegato = "Ringraziamento" });
        var (_, collegati) = await s.Get($"/admin/pratiche/{p}/manifesti-collegati");
        Assert.Equal(id, collegati.GetProperty("main").GetProperty("id").GetInt64());
        Assert.Equal("Ringraziamento", collegati.GetProperty("collegati")[0].S("titolo_collegato"));
        // The main manifesto still has a linked child, so deleting it is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await s.Manda(HttpMethod.Delete, $"/admin/manifesti/{id}/elimina")).stato);
        // The child can be read by its own id, independently of the pratica's main record.
        Assert.Equal("{}", (await s.Get($"/admin/manifesti/{figlio.GetProperty("id")}/load-by-id")).json.S("dati"));

        // The summary is keyed by pratica id. quanti counts the main record plus its linked ones,
        // so one main and one child give 2.
        var (_, riepilogo) = await s.Get("/api/grafica/riepilogo");
        var m = riepilogo.GetProperty(p).GetProperty("manifesto");
        Assert.Equal(2, m.GetProperty("quanti").GetInt32());
        // pdf_path is fetched as a URL and compared with the decoded preview. This shows the
        // stored preview is what that path serves.
        var png = await s.Http.GetByteArrayAsync(collegati.GetProperty("main").S("pdf_path"));
        Assert.Equal(Convert.FromBase64String(Anteprima[22..]), png);
        // An unknown pratica id yields NotFound rather than creating a record.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/admin/pratiche/nessuna/manifesto", new { canvas_json = "{}" })).stato);

        // Markup inside format is accepted on save without a validation error. The page check
        // below then shows how it is rendered.
        await s.Post($"/admin/pratiche/{p}/manifesto", new { canvas_json = "{}", format = "<b>a3p</b>" });
        var pagina = await s.Http.GetStringAsync($"/grafica/manifesto?pratica={p}");
        Assert.DoesNotContain("<b>a3p</b>", pagina);   // il formato salvato entra nella pagina come testo
    }

    [Fact]
    public async Task Modelli_preghiere_e_risorse()
    {
        await using var s = await Studio.Avvia(demo: false);
        await s.ApriLicenza();
        // A template without canvas_json is refused. Only the complete one below is stored, so the
        // list holds exactly one entry and lista[0] is it.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/admin/api/template-salva", new { name = "Vuoto" })).stato);
        await s.Post("/admin/api/template-salva", new { name = "Classico", canvas_json = "{\"t\":1}", format = "a3l" });
        var (_, lista) = await s.Get("/admin/api/template-lista");
        var tid = lista[0].GetProperty("id").GetInt64();
        Assert.Equal("{\"t\":1}", (await s.Get($"/admin/api/template-carica/{tid}")).json.S("canvas_json"));
        await s.Manda(HttpMethod.Delete, $"/admin/api/template-elimina/{tid}");
        Assert.Equal(0, (await s.Get("/admin/api/template-lista")).json.GetArrayLength());

        // A fresh studio already lists 12 prayers before any are added.
        Assert.Equal(12, (await s.Get("/admin/api/preghiere")).json.GetArrayLength());
        // A prayer without testo is refused with BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/admin/api/preghiere", new { titolo = "Senza testo" })).stato);
        var (_, nuova) = await s.Post("/admin/api/preghiere", new { titolo = "Per la mamma", testo = "Ciao mamma", categoria = "Famiglia" });
        // The Famiglia filter returns only the new prayer. After it is deleted the filter is
        // empty, so none of the 12 existing prayers use that category.
        Assert.Equal("Ciao mamma", (await s.Get("/admin/api/preghiere?categoria=Famiglia")).json[0].S("testo"));
        await s.Manda(HttpMethod.Delete, "/admin/api/preghiere/" + nuova.GetProperty("id"));
        Assert.Equal(0, (await s.Get("/admin/api/preghiere?categoria=Famiglia")).json.GetArrayLength());

        // Multipart upload with the bytes under the image field, plus name and categoria as
        // separate text parts.
        var f = new MultipartFormDataContent
        {
            { new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 3 }), "image", "cornice.png" },
            { new StringContent("Cornice dorata"), "name" }, { new StringContent("cornici"), "categoria" },
        };
        var (stato, r) = await s.Post("/admin/api/manifest-assets", f);
        Assert.Equal(HttpStatusCode.OK, stato);
        var (_, risorse) = await s.Get("/admin/api/manifest-assets?categoria=cornici");
        Assert.Equal("Cornice dorata", risorse[0].S("nome"));
        // The url returned by the upload can be fetched straight away.
        Assert.Equal(HttpStatusCode.OK, (await s.Http.GetAsync(r.S("url"))).StatusCode);
        // Text bytes sent under the image field with a .txt name. The santi upload endpoint
        // refuses them with BadRequest.
        var brutta = new MultipartFormDataContent { { new ByteArrayContent("no"u8.ToArray()), "image", "x.txt" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/admin/api/santi", brutta)).stato);
    }

    [Fact]
    public async Task Modelli_del_ricordino_ultimi_manifesti_e_riga_dei_familiari()
    {
        await using var s = await Studio.Avvia(demo: false);
        await s.ApriLicenza();
        var p = await s.Pratica();
        // A ricordino template sent with a name but no canvases is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/admin/api/ricordino-templates", new { name = "Vuoto" })).stato);
        await s.Post("/admin/api/ricordino-templates", new { name = "Lora", canvas_fronte = "{\"f\":1}", canvas_retro = "{\"r\":1}", format = "8x12" });
        var (_, modelli) = await s.Get("/admin/api/ricordino-templates");
        // The stored fronte and retro canvases come back as dati and dati_retro, and the size
        // comes back under format.
        Assert.Equal(("{\"f\":1}", "{\"r\":1}", "8x12"), (modelli[0].S("dati"), modelli[0].S("dati_retro"), modelli[0].S("format")));
        await s.Manda(HttpMethod.Delete, "/admin/api/ricordino-templates/" + modelli[0].GetProperty("id"));
        Assert.Equal(0, (await s.Get("/admin/api/ricordino-templates")).json.GetArrayLength());

        // Saving any manifesto makes the pratica appear in manifesti-salvati. The entry carries
        // the name Rossi Mario and the pratica id.
        await s.Post($"/admin/pratiche/{p}/manifesto", new { canvas_json = "{}", preview = Anteprima });
        var (_, salvati) = await s.Get("/admin/api/manifesti-salvati");
        Assert.Equal(("Rossi Mario", p), (salvati[0].S("nome"), salvati[0].S("pratica_id")));

        // Request and reply use camelCase names, fraseLocale and fraseFamiliari, unlike the
        // snake_case fields used elsewhere.
        var (_, frase) = await s.Post($"/admin/pratiche/{p}/manifesto/genera-frase-familiari", new { fraseLocale = "la moglie Anna" });
        Assert.Equal("Ne danno il triste annuncio la moglie Anna", frase.S("fraseFamiliari"));   // il testo del servizio AI
        // No saint was created in this test, yet the delete still returns a JSON body carrying
        // message.
        var (stato, j) = await s.Manda(HttpMethod.Delete, "/admin/api/santi/1000001");
        Assert.Equal(HttpStatusCode.Forbidden, stato);   // un santo della libreria non si elimina
        Assert.NotNull(j.S("message"));
    }
}
