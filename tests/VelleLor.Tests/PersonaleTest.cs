/*
 * Checks the staff and vehicle registries and how they attach to a pratica. People marked
 * predefinito are filled into new pratiche, assigned vehicles are rendered as text, and references
 * are checked for role and active status. The second test covers field validation and keeps each
 * predefinito value on a single person.
 */
using System.Net;

namespace VelleLor.Tests;

public class PersonaleTest
{
    [Fact]
    public async Task Personale_e_mezzi_sulla_pratica()
    {
        await using var s = await Studio.Avvia();
        var (_, dir) = await s.Post("/api/personale", new { cognome = "Bianchi", nome = "Luca", ruolo = "direttore_tecnico", predefinito = "direttore" });
        var (_, op) = await s.Post("/api/personale", new { cognome = "Verdi", ruolo = "operatore", predefinito = "istanza" });
        var (_, carro) = await s.Post("/api/mezzi", new { tipo = "carro_funebre", targa = "ab 123 cd" });

        // The pratica is created after the staff, so it picks up the direttore and istanza
        // defaults.
        var id = await s.Pratica();
        var (_, p) = await s.Get("/api/pratiche/" + id);
        Assert.Equal(dir.S("id"), p.S("direttore_id"));
        Assert.Equal(op.S("id"), p.S("istanza_incaricato_id"));
        Assert.Equal("Bianchi Luca", p.S("direttore"));
        // No vehicle is assigned yet, so mezzi_testo is null.
        Assert.Null(p.S("mezzi_testo"));

        var (stato, _) = await s.Put($"/api/pratiche/{id}/personale", new { mezzi = new[] { carro.S("id") } });
        Assert.Equal(HttpStatusCode.OK, stato);
        (_, p) = await s.Get("/api/pratiche/" + id);
        // The type gets a readable label and the plate is uppercased with spaces removed: ab 123
        // cd becomes AB123CD.
        Assert.Equal("Carro funebre AB123CD", p.S("mezzi_testo"));
        var (_, suoi) = await s.Get($"/api/pratiche/{id}/personale");
        // Two people are listed: the two defaults filled in when the pratica was created.
        Assert.Equal(2, suoi.GetProperty("personale").GetArrayLength());

        (stato, var j) = await s.Put("/api/pratiche/" + id, new { direttore_id = op.S("id") });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Equal("Non è un direttore tecnico", j.Campo("direttore_id"));
        // Once deleted, the person no longer passes as a reference on the pratica.
        await s.Manda(HttpMethod.Delete, "/api/personale/" + op.S("id"));
        (_, j) = await s.Put("/api/pratiche/" + id, new { verbale_dichiarante_id = op.S("id") });
        Assert.Equal("Persona non trovata o non attiva", j.Campo("verbale_dichiarante_id"));
        (_, j) = await s.Put($"/api/pratiche/{id}/personale", new { mezzi = new[] { "nessuno" } });
        Assert.NotNull(j.Campo("mezzi"));
    }

    [Fact]
    public async Task Anagrafiche_validate_e_predefinito_di_uno_solo()
    {
        await using var s = await Studio.Avvia();
        // Three fields fail together: cognome is missing, and ruolo and predefinito are unknown
        // values.
        var (stato, j) = await s.Post("/api/personale", new { nome = "Luca", ruolo = "capo", predefinito = "tutto" });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.NotNull(j.Campo("cognome"));
        Assert.NotNull(j.Campo("ruolo"));
        Assert.NotNull(j.Campo("predefinito"));
        (stato, j) = await s.Post("/api/mezzi", new { tipo = "astronave" });
        Assert.NotNull(j.Campo("targa"));
        Assert.NotNull(j.Campo("tipo"));

        var (_, a) = await s.Post("/api/personale", new { cognome = "Bianchi", ruolo = "direttore_tecnico", predefinito = "direttore" });
        var (_, b) = await s.Post("/api/personale", new { cognome = "Neri", ruolo = "direttore_tecnico" });
        (stato, _) = await s.Put("/api/personale/" + b.S("id"), new { predefinito = "direttore" });
        Assert.Equal(HttpStatusCode.OK, stato);
        var (_, tutti) = await s.Get("/api/personale");
        Assert.Equal(new[] { null, "direttore" }, tutti.EnumerateArray().Select(x => x.S("predefinito")));
        (stato, _) = await s.Put("/api/personale/nessuno", new { cognome = "X" });
        Assert.Equal(HttpStatusCode.NotFound, stato);
    }
}
