/*
 * Fetches served pages and checks their content. Static pages must contain the API routes they
 * call, and graphics pages must carry pratica data filled into the HTML. On first start the
 * document modules must already be installed, with working PDF and image routes, and a deleted one
 * must be importable again.
 */
using System.Net;

namespace VelleLor.Tests;

/// <summary>Le pagine che il programma serve: avvio, schermi, grafica e documenti.</summary>
public class PagineTest
{
    [Fact]
    public async Task La_pagina_iniziale_e_quelle_degli_schermi_ci_sono()
    {
        await using var s = await Studio.Avvia();
        // Each page is recognised by an API route string found in its text.
        Assert.Contains("/api/pratiche", await s.Http.GetStringAsync("/"));
        Assert.Contains("/api/impostazioni", await s.Http.GetStringAsync("/agenzia.html"));
        Assert.Contains("/api/schermi/codice", await s.Http.GetStringAsync("/sale.html"));
        // Each screen page must answer OK with a text/html content type.
        foreach (var p in new[] { "index", "totem", "sala", "libro" })
        {
            using var r = await s.Http.GetAsync($"/schermi/{p}.html");
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
        }
        Assert.Contains("function tela", await s.Http.GetStringAsync("/documenti/comune.js"));
    }

    [Fact]
    public async Task Le_pagine_della_grafica_si_aprono_con_i_dati_della_pratica()
    {
        await using var s = await Studio.Avvia(demo: false);
        // Graphics pages need a studio with demo off and an unlocked licence.
        await s.ApriLicenza();
        var id = await s.Pratica(new { cognome = "Rossi", nome = "Mario", data_nascita = "1940-01-10", data_decesso = "2026-12-01", chiesa = "San Marco" });
        var html = await s.Http.GetStringAsync("/grafica/manifesto?pratica=" + id);
        Assert.Contains("<title>Manifesto · Rossi Mario</title>", html);
        // With no manifesto saved yet, the a3l option is the selected format.
        Assert.Contains("<option value=\"a3l\" selected>", html);
        // anni is worked out from the two dates: 1940-01-10 to 2026-12-01 gives 86, because the
        // birthday has already passed by December.
        Assert.Contains("\"anni\":\"86\"", html);
        Assert.Contains("\"chiesa\":\"San Marco\"", html);
        Assert.DoesNotContain("__", html);
        Assert.DoesNotContain("id=\"usa-foto\"", html);   // senza foto principale il riquadro non c'è

        await s.Post($"/admin/pratiche/{id}/ricordino", new { canvas_fronte = "{\"righe\":[]}", canvas_retro = "{}", format = "8x12" });
        html = await s.Http.GetStringAsync("/grafica/ricordino?pratica=" + id);
        Assert.Contains("SALVATO = {\"json\":\"{\\u0022righe\\u0022:[]}\"", html);
        Assert.Contains("<option value=\"8x12\" selected>", html);
        Assert.DoesNotContain("__", html);
    }

    [Fact]
    public async Task Il_primo_avvio_installa_i_moduli_predefiniti()
    {
        await using var s = await Studio.Avvia();
        var dati = Json.Dati(await s.Http.GetStringAsync("/admin/modelli-documenti"));
        var modelli = dati.GetProperty("modelli").EnumerateArray().ToList();
        // A first start yields 7 modules, and every predefined entry is marked importato.
        Assert.Equal(7, modelli.Count);
        Assert.All(dati.GetProperty("predefiniti").EnumerateArray(), p => Assert.True(p.GetProperty("importato").GetBoolean()));
        foreach (var m in modelli)
        {
            var codice = m.S("codice");
            // Each module has a PDF route under predefiniti, keyed by codice, and an image route
            // keyed by id.
            using var pdf = await s.Http.GetAsync($"/admin/modelli-documenti/predefiniti/{codice}/pdf");
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
            using var img = await s.Http.GetAsync($"/admin/modelli-documenti/{m.S("id")}/immagine");
            Assert.Equal(HttpStatusCode.OK, img.StatusCode);
        }
        // le righe del personale del verbale sono collegate ai suoi dati (l'editor vuole l'elenco dei campi dal servizio)
        await s.Put("/api/impostazioni", new { evviria_chiave = "MS-AAAAA-BBBBB-CCCCC-DDDDD" });
        var verbale = Json.Dati(await s.Http.GetStringAsync("/admin/modelli-documenti/predef-verbale"));
        Assert.Contains(verbale.GetProperty("mappa").GetProperty("elementi").EnumerateArray(),
            e => e.S("id") == "R9" && e.S("campo") == "personale.direttore.cognome_nome");

        // un predefinito eliminato si importa di nuovo
        await s.Post("/admin/modelli-documenti/predef-scheda/elimina");
        // Posting to the predefiniti route for scheda re-imports the deleted module. The redirect
        // Location holds an escaped message containing importato.
        using var r = await s.Http.PostAsync("/admin/modelli-documenti/predefiniti/scheda", null);
        Assert.Contains("importato", Uri.UnescapeDataString(r.Headers.Location!.ToString()));
        // The count is 7 again, so re-importing restores the module without duplicating the
        // others.
        Assert.Equal(7, Json.Dati(await s.Http.GetStringAsync("/admin/modelli-documenti")).GetProperty("modelli").GetArrayLength());
    }
}
