/*
 * Starts a fresh studio server per test and checks the status endpoint in demo mode, codice
 * fiscale calculation and validation, place lookup by name and province, and the encryption of
 * stored attachments. Luoghi is used directly on a temporary JSON file, and the rest goes over
 * HTTP. Each test releases its server through await using.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using VelleLor.Server;

namespace VelleLor.Tests;

public class AvvioTest
{
    [Fact]
    public async Task Lo_stato_risponde()
    {
        await using var s = await Studio.Avvia();
        var (stato, j) = await s.Get("/api/stato");
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.True(j.GetProperty("demo").GetBoolean());
        Assert.Equal("ok", j.GetProperty("licenza").S("stato"));
    }

    [Fact]
    public async Task Il_codice_fiscale_si_calcola_dal_comune()
    {
        await using var s = await Studio.Avvia();
        // Expected code traced: RSS from the surname's consonants, MRA from Mario's consonants M
        // and R plus the vowel A, 80 for the year, A for January, 01 for the day, H501 from
        // looking up the lowercase roma, and U as the check character.
        var (stato, j) = await s.Post("/api/codice-fiscale/calcola",
            new { cognome = "Rossi", nome = "Mario", sesso = "M", data_nascita = "1980-01-01", luogo_nascita = "roma" });
        Assert.Equal(HttpStatusCode.OK, stato);
        Assert.Equal("RSSMRA80A01H501U", j.S("codice"));

        // donna (giorno + 40), cognome corto (X), nome con quattro consonanti (1ª, 3ª, 4ª)
        (_, j) = await s.Post("/api/codice-fiscale/calcola",
            new { cognome = "Bianchi", nome = "Anna", sesso = "F", data_nascita = "1975-05-20", luogo_nascita = "Milano" });
        Assert.Equal("BNCNNA75E60F205I", j.S("codice"));
        (_, j) = await s.Post("/api/codice-fiscale/calcola",
            new { cognome = "Ai", nome = "Gianfranco", sesso = "M", data_nascita = "1950-12-03", luogo_nascita = "Napoli" });
        Assert.Equal("AIXGFR50T03F839W", j.S("codice"));

        (stato, j) = await s.Post("/api/codice-fiscale/calcola", new { });
        // An empty body fails with a single message that names all five required fields together.
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Contains("cognome, nome, sesso, data di nascita, luogo di nascita", j.S("error"));
        (stato, j) = await s.Post("/api/codice-fiscale/calcola",
            new { cognome = "Rossi", nome = "Mario", sesso = "M", data_nascita = "1980-01-01", luogo_nascita = "Atlantide" });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Contains("Non trovo", j.S("error"));
    }

    [Fact]
    public async Task Una_pratica_con_il_carattere_di_controllo_sbagliato_non_passa()
    {
        await using var s = await Studio.Avvia();
        // This is the valid code from the previous test with A in place of the check character U,
        // so the error is reported on the codice_fiscale field.
        var (stato, j) = await s.Post("/api/pratiche", new { cognome = "Rossi", nome = "Mario", codice_fiscale = "RSSMRA80A01H501A" });
        Assert.Equal(HttpStatusCode.BadRequest, stato);
        Assert.Contains("non valido", j.Campo("codice_fiscale"));
        // l'omocodia mette lettere al posto delle cifre: il carattere di controllo resta giusto
        (stato, _) = await s.Post("/api/pratiche", new { cognome = "Rossi", nome = "Mario", codice_fiscale = "RSSMRA80A01H50MM" });
        Assert.Equal(HttpStatusCode.Created, stato);
    }

    [Fact]
    public void Luoghi_omonimi_chiedono_la_provincia()
    {
        var f = Path.GetTempFileName();
        // Two places share the name Samone and differ only by province, and Forlì carries an
        // accent.
        File.WriteAllText(f, """[{"n":"Samone","p":"TO","c":"H753"},{"n":"Samone","p":"TN","c":"H754"},{"n":"Forlì","p":"FC","c":"D704"}]""");
        var luoghi = new Luoghi(f);
        // A name that matches two places gives no single result and returns both places as
        // candidates.
        var (l, candidati) = luoghi.Trova("samone", null);
        Assert.Null(l);
        Assert.Equal(2, candidati.Count);
        // The province argument is matched regardless of case and picks one Samone. FORLI finds
        // Forlì despite the case and the missing accent.
        Assert.Equal("H754", luoghi.Trova("Samone", "tn").l?.c);
        Assert.Equal("D704", luoghi.Trova("FORLI", null).l?.c);
        (l, candidati) = luoghi.Trova("Atlantide", null);
        Assert.Null(l);
        Assert.Empty(candidati);
        File.Delete(f);
    }

    [Fact]
    public async Task Un_allegato_si_cifra_e_si_riapre_e_alterato_no()
    {
        await using var s = await Studio.Avvia();
        var id = await s.Pratica();
        var pdf = "%PDF-1.4 prova"u8.ToArray();
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(pdf);
        file.Headers.ContentType = new("application/pdf");
        form.Add(file, "file", "delega.pdf");
        form.Add(new StringContent("delega"), "tipo");
        var (stato, j) = await s.Post($"/api/pratiche/{id}/allegati", form);
        Assert.Equal(HttpStatusCode.OK, stato);
        var aid = j.S("id");

        var enc = Path.Combine(s.Dati, "documenti", "pratiche", id, aid + ".enc");
        // The tail of the stored .enc file must differ from the plain PDF, while the admin
        // download must give back the original bytes.
        Assert.NotEqual(pdf, File.ReadAllBytes(enc)[^pdf.Length..]);
        Assert.Equal(pdf, await s.Http.GetByteArrayAsync($"/admin/pratiche/{id}/allegati/{aid}"));

        var alterato = File.ReadAllBytes(enc);
        // Flipping the lowest bit of the last stored byte makes the download return a page with a
        // warning instead of the file.
        alterato[^1] ^= 1;
        File.WriteAllBytes(enc, alterato);
        var pagina = await s.Http.GetStringAsync($"/admin/pratiche/{id}/allegati/{aid}");
        Assert.Contains("stato alterato o cifrato", pagina);
    }
}
