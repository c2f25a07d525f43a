/*
 * Checks the licence gate. With demo off and no licence, the API answers Forbidden with bloccato,
 * pages redirect to the root, and only status and licence routes answer. In demo the API works,
 * but graphics pages and admin graphics APIs are blocked while document templates stay open.
 */
using System.Net;

namespace VelleLor.Tests;

public class LicenzaTest
{
    [Fact]
    public async Task Senza_licenza_il_programma_resta_fermo()
    {
        await using var s = await Studio.Avvia(demo: false);
        var (stato, j) = await s.Get("/api/pratiche");
        Assert.Equal(HttpStatusCode.Forbidden, stato);
        Assert.True(j.GetProperty("bloccato").GetBoolean());
        (stato, j) = await s.Get("/api/stato");
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.Equal("accedi", j.GetProperty("licenza").S("stato"));
        // The graphics page is not served; it redirects to the root.
        using var r = await s.Http.GetAsync("/grafica/manifesto");
        Assert.Equal("/", r.Headers.Location?.ToString());
        Assert.Equal(HttpStatusCode.OK, (await s.Get("/api/prova")).stato);   // la schermata della licenza resta servita
    }

    [Fact]
    public async Task In_demo_e_aperto_tranne_la_grafica()
    {
        await using var s = await Studio.Avvia();
        Assert.Equal(HttpStatusCode.OK, (await s.Get("/api/pratiche")).stato);
        using var r = await s.Http.GetAsync("/grafica/ricordino");
        // In demo the redirect adds a fragment that names the blocked area.
        Assert.Equal("/#bloccato/grafica", r.Headers.Location?.ToString());
        var (stato, j) = await s.Get("/admin/api/preghiere");
        Assert.Equal(HttpStatusCode.Forbidden, stato);
        // The Forbidden body explains the demo limit under the demo key.
        Assert.StartsWith("Nella versione dimostrativa", j.S("demo"));
        (stato, _) = await s.Post("/admin/pratiche/x/manifesto", new { });
        Assert.Equal(HttpStatusCode.Forbidden, stato);
        (stato, _) = await s.Get("/admin/modelli-documenti");
        Assert.Equal(HttpStatusCode.OK, stato);   // i documenti no
    }
}
