/*
 * Drives the document workflow against a studio that has the test key saved. It covers uploading
 * and mapping a custom form, filling, saving and signing forms at the PC or on a paired tablet,
 * attachments and the pratica's document checklist. It also covers two-way template sync and phone
 * messages that become a pratica, a photo and an attachment. Collegato, File and Salva are the
 * shared setup. Some tests also call the EvviRia service directly, with the key as Bearer, to post
 * templates or messages and to read back what the studio pushed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelleLor.Tests;

/// <summary>Moduli e documenti, con il servizio documenti e la casella dei telefoni del sostituto di EvviRia.</summary>
public class DocumentiTest
{
    /// <summary>
    /// This key is well formed, and saving it is what connects the studio to EvviRia in these
    /// tests.
    /// </summary>
    private const string Chiave = "MS-AAAAA-BBBBB-CCCCC-DDDDD";
    /// <summary>
    /// This is the signature value posted for subject S1: a data URL declared as image/png whose
    /// payload is only a few bytes, which is still accepted when signing.
    /// </summary>
    private static readonly string Firma = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });

    /// <summary>
    /// Returns a fresh studio with the test key already saved in the settings, so routes that need
    /// the EvviRia connection answer instead of refusing.
    /// </summary>
    private static async Task<Studio> Collegato()
    {
        var s = await Studio.Avvia();
        await s.Put("/api/impostazioni", new { evviria_chiave = Chiave });
        return s;
    }

    /// <summary>
    /// Puts the bytes in a part called file, with the given file name and content type, and adds
    /// one text part per extra field. Inside this class the name File means this method, so
    /// System.IO.File must be written out in full here.
    /// </summary>
    private static MultipartFormDataContent File(byte[] b, string nome, string mime, params (string k, string v)[] campi)
    {
        var f = new MultipartFormDataContent();
        var c = new ByteArrayContent(b);
        c.Headers.ContentType = new(mime);
        f.Add(c, "file", nome);
        foreach (var (k, v) in campi) f.Add(new StringContent(v), k);
        return f;
    }

    /// <summary>
    /// Saves the given form for the pratica with cognome Rossi and one subject, S1, named Rossi
    /// Luca. A non-OK answer fails the test here, and callers read pdf, firma and id from the
    /// returned JSON.
    /// </summary>
    private static async Task<JsonElement> Salva(Studio s, string pratica, string modello = "predef-delega")
    {
        var (stato, j) = await s.Post($"/admin/pratiche/{pratica}/moduli/{modello}/salva", new
        {
            valori = new Dictionary<string, string> { ["pratica.cognome"] = "Rossi" },
            soggetti = new { S1 = new { cognome_nome = "Rossi Luca", parentela = "figlio" } },
            aggiuntivi = Array.Empty<object>(),
        });
        Assert.Equal(HttpStatusCode.OK, stato);
        return j;
    }

    [Fact]
    public async Task Un_modulo_caricato_si_analizza_e_la_mappa_si_salva()
    {
        await using var s = await Collegato();
        // A successful upload answers with a redirect to the template editor, and the following
        // calls build their URLs on it.
        using var r = await s.Http.PostAsync("/admin/modelli-documenti",
            File("%PDF-1.4 modulo"u8.ToArray(), "comune.pdf", "application/pdf", ("nome", "Modulo del comune"), ("descrizione", "prova")));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        var editor = r.Headers.Location!.ToString();
        var id = editor.Split('/')[^1];
        using var img = await s.Http.GetAsync(editor + "/immagine");
        Assert.Equal("image/png", img.Content.Headers.ContentType?.MediaType);

        // Links R1, R2 and C1, then removes R2 and adds a new row R40, all in one request.
        var (stato, _) = await s.Post(editor + "/mappa", new
        {
            soggetti = new[] { new { id = "S1", nome = "Familiare" } }, liberi = Array.Empty<object>(),
            elementi = new[] { new { id = "R1", campo = "pratica.cognome" }, new { id = "R2", campo = "pratica.nome" }, new { id = "C1", campo = "firma.S1" } },
            rimossi = new[] { "R2" }, aggiunti = new[] { new { id = "R40", x1 = 10, x2 = 200, y = 50 } },
        });
        Assert.Equal(HttpStatusCode.OK, stato);
        var dati = Json.Dati(await s.Http.GetStringAsync(editor));
        // Removing R2 drops it from both the mapped elements and the structure rows, leaving R1
        // and C1 in that order. R40 becomes a row, and the template stays a draft.
        Assert.Equal(new[] { "R1", "C1" }, dati.GetProperty("mappa").GetProperty("elementi").EnumerateArray().Select(e => e.S("id")));
        Assert.Contains("R40", dati.GetProperty("struttura").GetProperty("righe").EnumerateArray().Select(e => e.S("id")));
        Assert.DoesNotContain("R2", dati.GetProperty("struttura").GetProperty("righe").EnumerateArray().Select(e => e.S("id")));
        Assert.Equal("bozza", dati.GetProperty("modello").S("stato"));

        // With R2 gone, the mapping holds only R1 and C1, which is where the 2 in the answer comes
        // from.
        var (_, chat) = await s.Post(editor + "/chat", new { messaggio = "Va bene così?" });
        Assert.Contains("Ora 2 elementi", chat.S("risposta"));   // il sostituto conta quelli collegati
        using var pdf = await s.Http.GetAsync(editor + "/anteprima");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        // An .exe upload is refused without an error status, through a redirect whose location
        // carries an errore parameter.
        using var rifiutato = await s.Http.PostAsync("/admin/modelli-documenti", File("x"u8.ToArray(), "modulo.exe", "application/octet-stream", ("nome", "X")));
        Assert.Contains("errore=", rifiutato.Headers.Location!.ToString());
    }

    [Fact]
    public async Task Un_modulo_si_compila_si_apre_e_si_firma_al_pc()
    {
        await using var s = await Collegato();
        var p = await s.Pratica();
        // The form comes prefilled, so pratica.cognome and agenzia.nome already have values before
        // anything is saved.
        var compila = Json.Dati(await s.Http.GetStringAsync($"/admin/pratiche/{p}/moduli/predef-delega"));
        Assert.Equal("Rossi", compila.GetProperty("valori").S("pratica.cognome"));
        Assert.Equal("Casa Funeraria", compila.GetProperty("valori").S("agenzia.nome"));
        var (stato, j) = await s.Post("/admin/modelli-documenti/predef-delega/chat", new { messaggio = "Va bene così?" });
        Assert.Equal(HttpStatusCode.OK, stato);   // anche il modulo predefinito ha la sua analisi per l'agente

        var salvato = await Salva(s, p);
        var pdf = await s.Http.GetByteArrayAsync(salvato.S("pdf"));
        // Checks the first four bytes for the PDF header. Latin1 maps each byte to exactly one
        // character, so the whole binary file can be searched for the subject's name.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf[..4]));
        Assert.Contains("Rossi Luca", System.Text.Encoding.Latin1.GetString(pdf));

        // The signing URL comes from the save answer, and its page lists S1 as the first signer.
        var firma = salvato.S("firma")!;
        var pagina = Json.Dati(await s.Http.GetStringAsync(firma));
        Assert.Equal("S1", pagina.GetProperty("firmatari")[0].S("id"));
        (stato, j) = await s.Post(firma, new { firme = new { } });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, stato);   // manca la firma del familiare
        Assert.StartsWith("Manca la firma: Familiare", j.S("errore"));  // il motivo del servizio documenti
        (stato, j) = await s.Post(firma, new { firme = new { S1 = Firma } });
        Assert.Equal(HttpStatusCode.OK, stato);
        // After signing, the answer points back to the pratica page and to a signed PDF that
        // carries the signer's label.
        Assert.Equal("/#pratica/" + p, j.S("torna"));
        Assert.Contains("Firmato da Familiare", System.Text.Encoding.Latin1.GetString(await s.Http.GetByteArrayAsync(j.S("pdf"))));
        (stato, _) = await s.Post(firma, new { firme = new { S1 = Firma } });
        // A compiled form can be signed only once, so a second signature is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, stato);

        var (_, fascicolo) = await s.Get($"/api/pratiche/{p}/documenti");
        // The signed delega now counts as done in the pratica's document list, while the untouched
        // generalita form is still missing.
        Assert.Equal("fatto", fascicolo.GetProperty("elenco").EnumerateArray().First(x => x.S("modello") == "predef-delega").S("stato"));
        Assert.Equal("mancante", fascicolo.GetProperty("elenco").EnumerateArray().First(x => x.S("modello") == "predef-generalita").S("stato"));
    }

    [Fact]
    public async Task Un_modulo_si_firma_sul_tablet()
    {
        await using var s = await Collegato();
        var p = await s.Pratica();
        // A room and a pairing code of type libro for that room are what the tablet needs to pair.
        var (_, sala) = await s.Post("/api/sale", new { nome = "Sala 1" });
        var (_, cod) = await s.Post("/api/schermi/codice", new { tipo = "libro", sala_id = sala.S("id") });
        // The tablet gets its own client and cookie container, so whatever the pairing sets stays
        // with this client only. Redirects are not followed, so the last step can read the
        // Location header.
        using var tablet = new HttpClient(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false }) { BaseAddress = s.Http.BaseAddress };
        await tablet.PostAsJsonAsync("/api/schermi/abbina", new { codice = cod.S("codice") });
        // Before any signing request is sent, the tablet has nothing waiting.
        Assert.False((await tablet.GetFromJsonAsync<JsonElement>("/api/tablet-firma/attesa")).GetProperty("attesa").GetBoolean());

        var cid = (await Salva(s, p)).S("id");
        var t = $"/admin/pratiche/{p}/moduli-compilati/{cid}/tablet";
        var (_, elenco) = await s.Get(t);
        // Takes the first tablet offered for this compiled form. An unknown screen id is refused
        // with 422.
        var schermo = elenco.GetProperty("tablet")[0].S("id");
        var (stato, _) = await s.Post(t, new { schermo = "nessuno" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, stato);
        (stato, _) = await s.Post(t, new { schermo });
        Assert.Equal(HttpStatusCode.OK, stato);
        // Once the form is sent to the tablet, the outcome stays attesa until the tablet signs.
        Assert.Equal("attesa", (await s.Get(t + "/esito")).json.S("stato"));

        // The tablet now sees the waiting request, and the signing page is served in tablet mode.
        Assert.True((await tablet.GetFromJsonAsync<JsonElement>("/api/tablet-firma/attesa")).GetProperty("attesa").GetBoolean());
        var pagina = Json.Dati(await tablet.GetStringAsync("/schermi/firma-modulo"));
        Assert.True(pagina.GetProperty("tablet").GetBoolean());
        using var r = await tablet.PostAsJsonAsync("/schermi/firma-modulo", new { firme = new { S1 = Firma } });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var (_, esito) = await s.Get(t + "/esito");
        Assert.Equal("fatto", esito.S("stato"));
        using var dopo = await tablet.GetAsync("/schermi/firma-modulo");
        Assert.Equal("/schermi/libro.html", dopo.Headers.Location?.ToString());   // nessuna richiesta in attesa
    }

    [Fact]
    public async Task Allegati_e_fascicolo_della_pratica()
    {
        await using var s = await Collegato();
        var p = await s.Pratica();
        var jpg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
        // A JPEG sent as ci_defunto is accepted, while a text file is refused with 400.
        var (stato, j) = await s.Post($"/api/pratiche/{p}/allegati", File(jpg, "ci.jpg", "image/jpeg", ("tipo", "ci_defunto")));
        Assert.Equal(HttpStatusCode.OK, stato);
        var aid = j.S("id");
        (stato, _) = await s.Post($"/api/pratiche/{p}/allegati", File("x"u8.ToArray(), "x.txt", "text/plain"));
        Assert.Equal(HttpStatusCode.BadRequest, stato);

        var (_, f) = await s.Get($"/api/pratiche/{p}/documenti");
        // The attachment marks ci_defunto as done, and collegato is true for this studio.
        Assert.Equal("fatto", f.GetProperty("elenco").EnumerateArray().First(x => x.S("chiave") == "ci_defunto").S("stato"));
        Assert.True(f.GetProperty("collegato").GetBoolean());
        // The admin download returns exactly the uploaded bytes. Deleting the attachment turns
        // ci_defunto back to missing.
        Assert.Equal(jpg, await s.Http.GetByteArrayAsync($"/admin/pratiche/{p}/allegati/{aid}"));
        await s.Manda(HttpMethod.Delete, $"/api/pratiche/{p}/allegati/{aid}");
        (_, f) = await s.Get($"/api/pratiche/{p}/documenti");
        Assert.Equal("mancante", f.GetProperty("elenco").EnumerateArray().First(x => x.S("chiave") == "ci_defunto").S("stato"));

        // i dati in più dei moduli: solo chiavi moduli.*, vuoto = tolto
        await s.Put($"/api/pratiche/{p}/dati-moduli", new Dictionary<string, string> { ["moduli.cimitero"] = "Monumentale", ["altro"] = "x" });
        var (_, dm) = await s.Get($"/api/pratiche/{p}/dati-moduli");
        // Only moduli.cimitero is kept, because altro lacks the moduli. prefix.
        Assert.Equal("""{"moduli.cimitero":"Monumentale"}""", dm.GetRawText());
        var compila = Json.Dati(await s.Http.GetStringAsync($"/admin/pratiche/{p}/moduli/predef-scheda"));
        // The stored value reaches the filling data of the scheda form.
        Assert.Equal("Monumentale", compila.GetProperty("valori").S("moduli.cimitero"));
    }

    [Fact]
    public async Task I_modelli_si_sincronizzano_nei_due_sensi()
    {
        await using var s = await Collegato();
        await s.Post("/admin/modelli-documenti/predef-scheda/stato");   // una modifica qui
        var (_, esito) = await s.Post("/api/documenti/sincro");
        Assert.Null(esito.S("errore"));
        // This client talks to the EvviRia service directly, with the same key as Bearer, to see
        // what the sync pushed.
        using var vps = new HttpClient { BaseAddress = new Uri(Sostituto.Avvia()) };
        vps.DefaultRequestHeaders.Authorization = new("Bearer", Chiave);
        var lassu = await vps.GetFromJsonAsync<JsonElement>("/documenti/modelli?dopo=0");
        // Last picks the final predef-scheda entry in the list. That entry must carry the draft
        // state set above and a pagina.png file.
        var scheda = lassu.GetProperty("modelli").EnumerateArray().Last(m => m.S("id") == "predef-scheda");
        Assert.Equal("bozza", scheda.GetProperty("dati").S("stato"));
        Assert.True(scheda.GetProperty("file").TryGetProperty("pagina.png", out _));

        // un modello nuovo da un altro PC arriva qui, con i suoi file
        var altro = "altro-pc-" + Guid.NewGuid().ToString("N")[..8];
        // The dati part carries the name, state, version and updated_at. The file part named
        // pagina.png is what the studio later serves as the template image.
        var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(new { nome = "Modulo dell'altro PC", stato = "attivo", versione = 1, updated_at = "2099-01-01T00:00:00.000Z" })), "dati" },
            { new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47, 9 }), "pagina.png", "pagina.png" },
        };
        (await vps.PostAsync("/documenti/modelli/" + altro, form)).EnsureSuccessStatusCode();
        (_, esito) = await s.Post("/api/documenti/sincro");
        Assert.Null(esito.S("errore"));
        var elenco = Json.Dati(await s.Http.GetStringAsync("/admin/modelli-documenti"));
        Assert.Contains("Modulo dell'altro PC", elenco.GetProperty("modelli").EnumerateArray().Select(m => m.S("nome")));
        // After the sync, the template shows in the local list and its image is served with the
        // same bytes.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 9 }, await s.Http.GetByteArrayAsync($"/admin/modelli-documenti/{altro}/immagine"));
    }

    [Fact]
    public async Task I_messaggi_dei_telefoni_diventano_pratica_foto_e_allegato()
    {
        await using var s = await Collegato();
        // Creates and logs in an administrator, then creates Luca as an operator whose only
        // permission is foto. A phone is then paired to Luca.
        var (_, admin) = await s.Post("/api/utenti", new { nome = "Anna", ruolo = "amministratore", pin = "1234" });
        await s.Post("/api/accesso", new { id = admin.S("id"), pin = "1234" });
        var (_, op) = await s.Post("/api/utenti", new { nome = "Luca", ruolo = "operatore", permessi = new[] { "foto" }, pin = "5678" });
        var (_, abbina) = await s.Post("/api/telefoni/abbina", new { utente_id = op.S("id") });
        Assert.Equal("Luca", abbina.GetProperty("utente").S("nome"));

        // This client plays the phone: it posts messages to the service inbox and reads their
        // outcomes, using the studio key as Bearer.
        using var telefono = new HttpClient { BaseAddress = new Uri(Sostituto.Avvia()) };
        telefono.DefaultRequestHeaders.Authorization = new("Bearer", Chiave);
        async Task<string> Manda(object m) => (await (await telefono.PostAsJsonAsync("/casella/messaggi", m)).Content.ReadFromJsonAsync<JsonElement>()).S("id")!;
        // A random pratica_app_id ties the nuova_pratica, foto and allegato messages to one
        // pratica.
        var app = Random.Shared.Next(1, 1_000_000);
        var nuova = await Manda(new { tipo = "nuova_pratica", pratica_app_id = app, utente_id = admin.S("id"), dispositivo = "telefono di Anna",
            dati = new { campi = new { cognome = "Fabbri", nome = "Elena", residenza_cap = "123" } } });
        var foto = await Manda(new { tipo = "foto", pratica_app_id = app, utente_id = admin.S("id"), dispositivo = "telefono di Anna",
            file = new[] { new { nome = "f.png", mime = "image/png", base64 = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) } } });
        var allegato = await Manda(new { tipo = "allegato", pratica_app_id = app, utente_id = admin.S("id"), dispositivo = "telefono di Anna",
            dati = new { tipo_documento = "ci_defunto" }, file = new[] { new { nome = "ci.pdf", mime = "application/pdf", base64 = Convert.ToBase64String("%PDF-1.4"u8.ToArray()) } } });
        // Two messages must fail: one from Luca, who lacks the pratiche permission, and one with
        // no utente_id at all.
        var vietata = await Manda(new { tipo = "nuova_pratica", utente_id = op.S("id"), dispositivo = "telefono di Luca", dati = new { campi = new { cognome = "X", nome = "Y" } } });
        var senzaUtente = await Manda(new { tipo = "nuova_pratica", dispositivo = "telefono", dati = new { campi = new { cognome = "X", nome = "Y" } } });

        await s.Post("/api/telefoni/sincronizza");
        // Polls every 100 ms until attesa is false. On the 101st read (i == 100) it returns the
        // esito whatever its state, which caps the wait at about ten seconds.
        async Task<JsonElement> Esito(string id)
        {
            for (var i = 0; ; i++)
            {
                var e = await telefono.GetFromJsonAsync<JsonElement>($"/casella/messaggi/{id}/esito");
                if (!e.GetProperty("attesa").GetBoolean() || i == 100) return e.GetProperty("esito");
                await Task.Delay(100);
            }
        }
        var e1 = await Esito(nuova);
        Assert.True(e1.GetProperty("ok").GetBoolean());
        // The nuova_pratica outcome carries the new pratica's id, which the checks below use.
        var pratica = e1.S("pratica")!;
        Assert.True((await Esito(foto)).GetProperty("ok").GetBoolean());
        Assert.True((await Esito(allegato)).GetProperty("ok").GetBoolean());
        var no = await Esito(vietata);
        Assert.False(no.GetProperty("ok").GetBoolean());
        // Error texts name the sending device, not the user.
        Assert.Equal("telefono di Luca non ha il permesso per le pratiche", no.S("errore"));
        Assert.Equal("telefono non ha il permesso per le pratiche", (await Esito(senzaUtente)).S("errore"));   // con gli utenti sul PC

        var (_, p) = await s.Get("/api/pratiche/" + pratica);
        Assert.Equal("Fabbri", p.S("cognome"));
        Assert.Contains("residenza_cap = 123", p.S("note"));   // il campo sbagliato torna nelle note
        // The single foto message yields one photo, and the allegato sent from the phone is listed
        // with origine app.
        Assert.Equal(1, p.GetProperty("foto_totali").GetInt32());
        var (_, f) = await s.Get($"/api/pratiche/{pratica}/documenti");
        Assert.Equal("app", f.GetProperty("allegati")[0].S("origine"));
        // The service summary for phones includes the new pratica.
        var riepilogo = await telefono.GetFromJsonAsync<JsonElement>("/casella/riepilogo");
        Assert.Contains(riepilogo.GetProperty("pratiche").EnumerateArray(), x => x.S("id") == pratica);
    }
}
