/*
 * Covers the pratica lifecycle and field validation over the API. Numbers are assigned per year in
 * creation order. The list is filtered and searched through the query string, partial updates keep
 * untouched fields, and a deleted pratica disappears from every filter. Validation returns one
 * message per field and, on update, compares new dates with those already stored.
 */
using System.Net;

namespace VelleLor.Tests;

public class PraticheTest
{
    private static readonly string Oggi = DateTime.Today.ToString("yyyy-MM-dd");

    [Fact]
    public async Task Crea_elenca_cerca_legge_aggiorna_ed_elimina()
    {
        await using var s = await Studio.Avvia();
        var a = await s.Pratica(new { cognome = "Rossi", nome = "Mario" });
        var b = await s.Pratica(new { cognome = "Bianchi", nome = "Anna", funerale_data = Oggi, data_decesso = Oggi });
        var anno = DateTime.Today.Year;
        // Numbers take the form year/NNN in creation order: the first pratica this year is 001,
        // the second 002.
        Assert.Equal($"{anno}/001", (await s.Get("/api/pratiche/" + a)).json.S("numero"));
        Assert.Equal($"{anno}/002", (await s.Get("/api/pratiche/" + b)).json.S("numero"));

        // Local helper returning the surnames of the listed pratiche, in the order the list serves
        // them.
        async Task<string?[]> Elenco(string q) =>
            (await s.Get("/api/pratiche?" + q)).json.GetProperty("pratiche").EnumerateArray().Select(p => p.S("cognome")).ToArray();
        Assert.Equal(new[] { "Rossi", "Bianchi" }, await Elenco(""));      // senza data del funerale prima
        // settimana keeps only b, whose funeral is today. a has no funeral date.
        Assert.Equal(new[] { "Bianchi" }, await Elenco("filtro=settimana"));
        // The search matches parts of words across nome and cognome, so mario ross finds Rossi
        // Mario.
        Assert.Equal(new[] { "Rossi" }, await Elenco("q=mario%20ross"));
        // The pratica number is searchable too.
        Assert.Equal(new[] { "Bianchi" }, await Elenco($"q={anno}/002"));

        var (stato, p) = await s.Put("/api/pratiche/" + a, new { stato = "conclusa", chiesa = "San Marco" });
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.Equal("Rossi", p.S("cognome"));   // l'aggiornamento parziale lascia il resto
        Assert.Equal("San Marco", p.S("chiesa"));
        // Once concluded, a leaves the default list and shows up under concluse.
        Assert.Equal(new[] { "Rossi" }, await Elenco("filtro=concluse"));
        Assert.Equal(new[] { "Bianchi" }, await Elenco(""));
        var conta = (await s.Get("/api/pratiche")).json.GetProperty("conta");
        // conta gives 1 in progress and 1 concluded, while archivio counts both pratiche, giving
        // 2.
        Assert.Equal((1, 1, 2), (conta.GetProperty("in_corso").GetInt32(), conta.GetProperty("concluse").GetInt32(), conta.GetProperty("archivio").GetInt32()));

        Assert.Equal(HttpStatusCode.NoContent, (await s.Manda(HttpMethod.Delete, "/api/pratiche/" + a)).stato);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Get("/api/pratiche/" + a)).stato);
        // Even tutte no longer lists the deleted pratica.
        Assert.Equal(new[] { "Bianchi" }, await Elenco("filtro=tutte"));
        Assert.Equal(HttpStatusCode.NotFound, (await s.Put("/api/pratiche/" + a, new { nome = "X" })).stato);
    }

    [Fact]
    public async Task I_campi_sono_validati()
    {
        await using var s = await Studio.Avvia();
        // Every field sent has a bad value, and cognome is missing, so its required-field error
        // appears as well.
        var (stato, j) = await s.Post("/api/pratiche", new
        {
            nome = "Mario", sesso = "X", rito = "pagano", data_nascita = "1940-13-01", funerale_ora = "25:00", residenza_cap = "123",
            provincia_nascita = "ROM", numero_certificati = "100", dichiarante_email = "a b", trasporto_inizio = "ieri",
            dichiarante_codice_fiscale = "CORTO",
        });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Equal("Scrivi il cognome", j.Campo("cognome"));
        Assert.Equal("Valore non previsto", j.Campo("sesso"));
        Assert.Equal("Valore non previsto", j.Campo("rito"));
        Assert.Equal("Data non valida", j.Campo("data_nascita"));
        Assert.Equal("Ora non valida (hh:mm)", j.Campo("funerale_ora"));
        Assert.Equal("Il CAP ha 5 cifre", j.Campo("residenza_cap"));
        Assert.Equal("Sigla di 2 lettere (EE per l'estero)", j.Campo("provincia_nascita"));
        Assert.Equal("Numero da 0 a 99", j.Campo("numero_certificati"));
        Assert.Equal("Email non valida", j.Campo("dichiarante_email"));
        Assert.Equal("Data e ora non valide", j.Campo("trasporto_inizio"));
        Assert.Equal("Il codice fiscale ha 16 caratteri", j.Campo("dichiarante_codice_fiscale"));

        // On storage, provincia is uppercased and the seconds are dropped from trasporto_inizio.
        var id = await s.Pratica(new { cognome = "Rossi", nome = "Mario", data_nascita = "1950-05-05", provincia_nascita = "rm", trasporto_inizio = "2026-01-02T10:00:00" });
        var (_, p) = await s.Get("/api/pratiche/" + id);
        Assert.Equal("RM", p.S("provincia_nascita"));
        Assert.Equal("2026-01-02T10:00", p.S("trasporto_inizio"));
        (_, j) = await s.Put("/api/pratiche/" + id, new { data_decesso = "1949-01-01" });   // confronto con la nascita già salvata
        Assert.Equal("La data del decesso è prima della nascita", j.Campo("data_decesso"));
        (_, j) = await s.Put("/api/pratiche/" + id, new { data_decesso = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd") });
        Assert.Equal("La data del decesso è nel futuro", j.Campo("data_decesso"));
        (_, j) = await s.Put("/api/pratiche/" + id, new { data_decesso = "2026-01-10", funerale_data = "2026-01-09" });
        Assert.Equal("Il funerale è prima del decesso", j.Campo("funerale_data"));
        (_, j) = await s.Put("/api/pratiche/" + id, new { cognome = " " });
        Assert.Equal("Scrivi il cognome", j.Campo("cognome"));
        (stato, _) = await s.Put("/api/pratiche/" + id, new { data_decesso = "2026-01-10", funerale_data = "2026-01-12", numero_certificati = 3 });
        Assert.Equal(HttpStatusCode.OK, stato);
    }
}
