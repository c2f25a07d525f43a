/*
 * Builds the whole web server in one call. It picks the data folder and creates one Database that
 * every module shares. It then adds middleware in order. ASP.NET Core runs middleware in the order
 * it is added, so the screen, user, demo and licence checks see each request before the static
 * files and the endpoints do. Each module then maps its own endpoints on the same database.
 */
namespace VelleLor.Server;

public static partial class StudioServer
{
    public static readonly string Versione = typeof(StudioServer).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";

    /// <summary>Dove stanno i dati: dentro la cartella dell'utente (LocalApplicationData).</summary>
    public static string CartellaDatiPredefinita() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelleLor");

    /// <summary>Costruisce il server con tutti gli endpoint.</summary>
    public static WebApplication Crea(string[] args, string? cartellaDati = null, int porta = 8080)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        builder.WebHost.UseUrls($"http://0.0.0.0:{porta}"); // 0.0.0.0, non localhost: così lo Studio
                                                            //   si raggiunge anche dagli altri computer della rete
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        // The configuration key "dati", which the command-line args can set, wins over the
        // caller's folder, which wins over the default; taking the full path keeps the folder
        // reported by /api/stato absolute.
        var dati = Path.GetFullPath(builder.Configuration["dati"] ?? cartellaDati ?? CartellaDatiPredefinita());
        var db = new Database(dati);
        Demo.Imposta(dati);
        builder.Services.AddSingleton(db);
        var app = builder.Build();
        Schermi.UsaControlloAccessi(app, db); // prima del controllo accessi
        Utenti.UsaControllo(app, db);          // la porta d'accesso dell'app, prima degli endpoint
        Demo.Usa(app);                         // …e il lucchetto della demo
        Licenza.Usa(app, db);                  // il cancello della licenza, prima di tutto il sito
        app.UseDefaultFiles();
        app.UseStaticFiles(); // index.html come pagina iniziale
        app.MapGet("/api/stato", () =>
        {
            using var con = db.Apri();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sync_coda";
            // SQLite returns COUNT(*) as a long; the fallback keeps the cast from failing on null.
            var inCoda = (long)(cmd.ExecuteScalar() ?? 0L);
            return Results.Ok(new
            {
                versione = Versione, demo = Demo.Attiva, prova = Prova.Stato(db), licenza = Licenza.Info(db),
                dati, sync = new { inCoda, attiva = false },
            });
        });
        Utenti.Registra(app, db);
        Pratiche.Registra(app, db);
        Personale.Registra(app, db);
        Foto.Registra(app, db);
        // The places used for the codice fiscale lookup come from dati/luoghi.json under the web
        // root.
        Strumenti.Registra(app, db, new Luoghi(Path.Combine(app.Environment.WebRootPath, "dati", "luoghi.json")));
        Sale.Registra(app, db);
        Schermi.Registra(app, db, porta);
        LibroFirme.Registra(app, db);
        AiEvviria.Registra(app, db);
        Grafica.Registra(app, db);
        Documenti.Registra(app, db);
        SincroModelli.Avvia(app, db);
        Magazzino.Registra(app, db);
        Aggiornamenti.Registra(app);
        Casella.Registra(app, db);
        LibreriaSanti.Registra(app, db);
        Prova.Registra(app, db);
        Licenza.Registra(app, db);
        Guida.Registra(app);
        return app;
    }
}
