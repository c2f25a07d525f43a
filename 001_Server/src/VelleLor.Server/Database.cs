/*
 * Keeps all program data in one SQLite file inside a data folder, next to a "foto" subfolder that
 * the constructor also creates. Building a Database brings the schema up to date at once: Migra
 * runs every script in Migrazioni that the file has not yet recorded, in order. Apri hands out a
 * new, already configured connection on each call, and the caller owns and disposes it. InCoda
 * writes a row to sync_coda inside the caller's transaction, so a change and its queue entry are
 * committed or rolled back together. Adesso supplies the UTC text timestamps that the tables store
 * in created_at.
 */
using Microsoft.Data.Sqlite;

namespace VelleLor.Server;

/// <summary>Database SQLite del programma: un unico file nella cartella dati.</summary>
public sealed class Database
{
    /// <summary>
    /// Built once in the constructor and reused by every Apri call, so each connection opens the
    /// same file with the same options.
    /// </summary>
    private readonly string _connString;
    public string DataDir { get; }
    public string FotoDir { get; }

    /// <summary>
    /// The folders are created before the connection string is used, because SQLite can create the
    /// database file but not the folders above it. Directory.CreateDirectory does nothing when a
    /// folder already exists, so a restart on existing data is harmless.
    /// </summary>
    public Database(string dataDir)
    {
        DataDir = dataDir;
        FotoDir = Path.Combine(dataDir, "foto");
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(FotoDir);
        // ReadWriteCreate makes a new empty database file on first run. Shared cache lets
        // connections in this process share one page cache.
        _connString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dataDir, "vellelor.db"),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();
        // This call must stay last, because Migra calls Apri and Apri needs _connString already
        // set.
        Migra();
    }

    public SqliteConnection Apri()
    {
        var c = new SqliteConnection(_connString);
        c.Open();
        using var pragma = c.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// The version number is the count of migrations applied, kept in schema_versione, which is
    /// created here if missing so that a new file starts at 0. Each pending script runs in its own
    /// transaction together with the row that records it. If one fails, only that step rolls back,
    /// the earlier ones stay committed, and the next start tries again from the failed one.
    /// </summary>
    private void Migra()
    {
        using var c = Apri();
        long versione;
        using (var crea = c.CreateCommand())
        {
            crea.CommandText = "CREATE TABLE IF NOT EXISTS schema_versione (versione INTEGER NOT NULL)";
            crea.ExecuteNonQuery();
        }
        using (var leggi = c.CreateCommand())
        {
            // COALESCE turns the NULL that MAX gives on an empty table into 0, so a new database
            // runs every migration.
            leggi.CommandText = "SELECT COALESCE(MAX(versione), 0) FROM schema_versione";
            // The aggregate always returns exactly one row, and SQLite hands integers back as
            // Int64, so the cast to long holds.
            versione = (long)leggi.ExecuteScalar()!;
        }
        // Example: a stored version of 9 with 11 scripts runs indexes 9 and 10, then records 10
        // and 11. When the stored version is at or above the array length, the loop does nothing.
        // Because the array position is the version, changing a script already applied will not
        // run it again on existing files, so new changes must be added at the end.
        for (var i = (int)versione; i < Migrazioni.Length; i++)
        {
            using var tx = c.BeginTransaction();
            using (var migra = c.CreateCommand())
            {
                migra.Transaction = tx;
                // A script can hold several statements separated by semicolons, and
                // ExecuteNonQuery in Microsoft.Data.Sqlite runs all of them.
                migra.CommandText = Migrazioni[i];
                migra.ExecuteNonQuery();
            }
            using (var segna = c.CreateCommand())
            {
                segna.Transaction = tx;
                segna.CommandText = "INSERT INTO schema_versione(versione) VALUES ($v)";
                // Index i holds version i + 1, since the first script, at index 0, is version 1.
                segna.Parameters.AddWithValue("$v", i + 1);
                segna.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Fixed-width, culture-free ISO form in UTC with milliseconds and a trailing Z, so comparing
    /// these strings as text orders them by time.
    /// </summary>
    public static string Adesso() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>Aggiunge una modifica alla coda da mandare al VPS.</summary>
    public static void InCoda(SqliteConnection c, SqliteTransaction tx, string entita, string id, string operazione)
    {
        // The command joins the caller's transaction, which must belong to c. The queue row is
        // only kept if that transaction commits. seq, being AUTOINCREMENT, records the order in
        // which changes were queued. The entity, id and operation text are stored exactly as
        // given.
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO sync_coda(entita, entita_id, operazione, created_at) VALUES ($e, $i, $o, $t)";
        cmd.Parameters.AddWithValue("$e", entita);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.Parameters.AddWithValue("$o", operazione);
        cmd.Parameters.AddWithValue("$t", Adesso());
        cmd.ExecuteNonQuery();
    }

    // --- migrazioni ---------------------------------------------------------

    /// <summary>Elenco ordinato delle migrazioni: la posizione nell'elenco è la versione dello schema.</summary>
    private static readonly string[] Migrazioni = new[]
    {
        // --- 1: schema iniziale ---
        @"CREATE TABLE pratiche (
    id TEXT PRIMARY KEY,
    numero TEXT NOT NULL,
    anno INTEGER NOT NULL,
    stato TEXT NOT NULL DEFAULT 'aperta',
    cognome TEXT NOT NULL,
    nome TEXT NOT NULL,
    sesso TEXT,
    detto TEXT,
    data_nascita TEXT,
    luogo_nascita TEXT,
    provincia_nascita TEXT,
    codice_fiscale TEXT,
    stato_civile TEXT,
    coniuge TEXT,
    residenza_indirizzo TEXT,
    residenza_comune TEXT,
    residenza_cap TEXT,
    data_decesso TEXT,
    ora_decesso TEXT,
    luogo_decesso TEXT,
    comune_decesso TEXT,
    funerale_data TEXT,
    funerale_ora TEXT,
    rito TEXT,
    sepoltura TEXT,
    partenza_tipo TEXT,
    partenza_luogo TEXT,
    chiesa TEXT,
    destinazione TEXT,
    sala TEXT,
    orari_visita TEXT,
    annuncio TEXT,
    note TEXT,
    foto_principale TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_pratiche_cognome ON pratiche(cognome, nome);
CREATE INDEX ix_pratiche_funerale ON pratiche(funerale_data);

CREATE TABLE foto (
    id TEXT PRIMARY KEY,
    pratica_id TEXT NOT NULL REFERENCES pratiche(id),
    file TEXT NOT NULL,
    descrizione TEXT,
    larghezza INTEGER,
    altezza INTEGER,
    byte INTEGER,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_foto_pratica ON foto(pratica_id);

-- Coda delle modifiche da mandare al VPS. Si svuota quando la sincronizzazione va a buon fine.
CREATE TABLE sync_coda (
    seq INTEGER PRIMARY KEY AUTOINCREMENT,
    entita TEXT NOT NULL,
    entita_id TEXT NOT NULL,
    operazione TEXT NOT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE impostazioni (
    chiave TEXT PRIMARY KEY,
    valore TEXT
);",

        // --- 2: provincia del decesso e della residenza del defunto ---
        @"ALTER TABLE pratiche ADD COLUMN provincia_decesso TEXT;
ALTER TABLE pratiche ADD COLUMN residenza_provincia TEXT;",

        // --- 3: sale del commiato, schermi e codici di abbinamento ---
        @"CREATE TABLE sale (
    id TEXT PRIMARY KEY,
    nome TEXT NOT NULL,
    numero TEXT,
    piano TEXT,
    capienza INTEGER,
    pratica_id TEXT REFERENCES pratiche(id),
    attiva INTEGER NOT NULL DEFAULT 1,
    ordine INTEGER NOT NULL DEFAULT 0,
    note TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE sale_immagini (
    id TEXT PRIMARY KEY,
    file TEXT NOT NULL,
    ordine INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE schermi (
    id TEXT PRIMARY KEY,
    nome TEXT NOT NULL,
    tipo TEXT NOT NULL,
    sala_id TEXT REFERENCES sale(id),
    token_hash TEXT NOT NULL,
    ultimo_contatto TEXT,
    ip TEXT,
    created_at TEXT NOT NULL,
    revocato INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE codici_abbinamento (
    codice TEXT PRIMARY KEY,
    nome TEXT NOT NULL,
    tipo TEXT NOT NULL,
    sala_id TEXT,
    scade_at TEXT NOT NULL,
    usato_at TEXT
);",

        // --- 4: registro condoglianze e frasi del libro ---
        @"CREATE TABLE firme (
    id TEXT PRIMARY KEY,
    pratica_id TEXT NOT NULL REFERENCES pratiche(id),
    nome TEXT NOT NULL,
    messaggio TEXT,
    firma TEXT,
    origine TEXT NOT NULL,
    client_uuid TEXT UNIQUE,
    firmata_at TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_firme_pratica ON firme(pratica_id);
CREATE TABLE frasi_libro (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    testo TEXT NOT NULL,
    ordine INTEGER NOT NULL DEFAULT 0
);
INSERT INTO frasi_libro (testo, ordine) VALUES
    ('Le mie più sentite condoglianze alla famiglia', 1),
    ('Riposa in pace', 2),
    ('Ci mancherai per sempre', 3),
    ('Una persona speciale che ci ha lasciato', 4),
    ('Sentite condoglianze, vi siamo vicini in questo momento', 5),
    ('Il tuo ricordo vivrà per sempre nei nostri cuori', 6),
    ('Sempre nei nostri pensieri', 7),
    ('Con affetto e profonda commozione', 8),
    ('Le nostre preghiere sono con voi', 9),
    ('Un abbraccio forte alla famiglia', 10);",

        // --- 5: collegamento alla foto originale ---
        "ALTER TABLE foto ADD COLUMN origine_id TEXT;",

        // --- 6: grafica (manifesti, ricordini, modelli, risorse) ---
        @"CREATE TABLE grafica_lavori (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    pratica_id TEXT NOT NULL REFERENCES pratiche(id),
    tipo TEXT NOT NULL,                 -- manifesto | ricordino
    parent_id INTEGER REFERENCES grafica_lavori(id),
    titolo_collegato TEXT,
    dati TEXT,                          -- JSON Fabric
    formato TEXT,
    anteprima TEXT,                     -- /media/grafica/anteprime/...
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE INDEX idx_grafica_lavori_pratica ON grafica_lavori(pratica_id, tipo);
CREATE TABLE grafica_modelli (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    uuid TEXT NOT NULL UNIQUE,          -- per la sincronizzazione con il VPS
    tipo TEXT NOT NULL,                 -- manifesto | ricordino
    nome TEXT NOT NULL,
    dati TEXT NOT NULL,
    anteprima TEXT,
    formato TEXT,
    eliminato INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE grafica_risorse (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tipo TEXT NOT NULL,                 -- santo | immagine (cornici, decorazioni)
    nome TEXT NOT NULL,
    categoria TEXT,
    file TEXT NOT NULL,
    created_at TEXT NOT NULL
);",

        // --- 7: retro del ricordino (ultima pagina), preghiere ---
        @"ALTER TABLE grafica_lavori ADD COLUMN dati_retro TEXT;
ALTER TABLE grafica_lavori ADD COLUMN anteprima_retro TEXT;
ALTER TABLE grafica_modelli ADD COLUMN dati_retro TEXT;
CREATE TABLE preghiere (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    categoria TEXT,
    titolo TEXT NOT NULL,
    testo TEXT NOT NULL,
    ordine INTEGER NOT NULL DEFAULT 0,
    predefinita INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL
);
INSERT INTO preghiere (categoria, titolo, testo, ordine, predefinita, created_at) VALUES
    ('Preghiere', 'L''eterno riposo', 'L''eterno riposo dona a lui, o Signore,' || char(10) || 'e splenda a lui la luce perpetua.' || char(10) || 'Riposi in pace. Amen.', 10, 1, '2026-11-07 00:00:00'),
    ('Preghiere', 'Ave Maria', 'Ave Maria, piena di grazia,' || char(10) || 'il Signore è con te.' || char(10) || 'Prega per noi peccatori,' || char(10) || 'adesso e nell''ora della nostra morte. Amen.', 20, 1, '2026-11-07 00:00:00'),
    ('Preghiere', 'Padre nostro', 'Padre nostro, che sei nei cieli,' || char(10) || 'sia fatta la tua volontà,' || char(10) || 'come in cielo così in terra.' || char(10) || 'E rimetti a noi i nostri debiti. Amen.', 30, 1, '2026-11-07 00:00:00'),
    ('Preghiere', 'Salve Regina', 'Salve, Regina, madre di misericordia,' || char(10) || 'vita, dolcezza e speranza nostra, salve.' || char(10) || 'Mostraci, dopo questo esilio,' || char(10) || 'il frutto del tuo seno, Gesù.', 40, 1, '2026-11-07 00:00:00'),
    ('Preghiere', 'Angelo di Dio', 'Angelo di Dio, che sei il mio custode,' || char(10) || 'illumina, custodisci,' || char(10) || 'reggi e governa me,' || char(10) || 'che ti fui affidato dalla pietà celeste. Amen.', 50, 1, '2026-11-07 00:00:00'),
    ('Preghiere', 'Accogli, Signore', 'Accogli, Signore, nella tua pace' || char(10) || 'l''anima del tuo servo,' || char(10) || 'e donagli la gioia' || char(10) || 'che non conosce tramonto. Amen.', 60, 1, '2026-11-07 00:00:00'),
    ('Salmi', 'Il Signore è il mio pastore', 'Il Signore è il mio pastore:' || char(10) || 'non manco di nulla.' || char(10) || 'Se dovessi camminare in una valle oscura,' || char(10) || 'non temerei alcun male, perché tu sei con me.', 70, 1, '2026-11-07 00:00:00'),
    ('Salmi', 'A te levo i miei occhi', 'A te levo i miei occhi,' || char(10) || 'a te che abiti nei cieli.' || char(10) || 'Il mio aiuto viene dal Signore,' || char(10) || 'che ha fatto cielo e terra.', 80, 1, '2026-11-07 00:00:00'),
    ('Frasi brevi', 'Chi vive nel ricordo', 'Chi vive nel cuore di chi resta' || char(10) || 'non muore.', 90, 1, '2026-11-07 00:00:00'),
    ('Frasi brevi', 'Il tuo esempio', 'Ci resta il tuo esempio,' || char(10) || 'la tua bontà, il tuo sorriso:' || char(10) || 'un bene che il tempo non consuma.', 100, 1, '2026-11-07 00:00:00'),
    ('Frasi brevi', 'Ringraziamento', 'La famiglia, commossa,' || char(10) || 'ringrazia quanti hanno condiviso' || char(10) || 'il proprio dolore.', 110, 1, '2026-11-07 00:00:00'),
    ('Frasi brevi', 'Nel silenzio', 'Nel silenzio di ogni giorno' || char(10) || 'sei presenza che accompagna' || char(10) || 'chi ti ha voluto bene.', 120, 1, '2026-11-07 00:00:00');",

        // --- 8: genitori, professione, medico, dichiarante, documenti ---
        @"ALTER TABLE pratiche ADD COLUMN padre TEXT;
ALTER TABLE pratiche ADD COLUMN madre TEXT;
ALTER TABLE pratiche ADD COLUMN professione TEXT;
ALTER TABLE pratiche ADD COLUMN medico TEXT;
ALTER TABLE pratiche ADD COLUMN documento_tipo TEXT;
ALTER TABLE pratiche ADD COLUMN documento_numero TEXT;
ALTER TABLE pratiche ADD COLUMN documento_rilascio TEXT;
ALTER TABLE pratiche ADD COLUMN documento_data TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_cognome TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_nome TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_parentela TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_data_nascita TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_luogo_nascita TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_provincia_nascita TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_codice_fiscale TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_residenza_indirizzo TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_residenza_comune TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_residenza_provincia TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_residenza_cap TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_telefono TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_email TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_documento_tipo TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_documento_numero TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_documento_rilascio TEXT;
ALTER TABLE pratiche ADD COLUMN dichiarante_documento_data TEXT;",

        // --- 9: moduli compilabili e firmabili ---
        @"CREATE TABLE segreti (nome TEXT PRIMARY KEY, valore TEXT NOT NULL);
CREATE TABLE modelli_moduli (
    id TEXT PRIMARY KEY,
    nome TEXT NOT NULL,
    descrizione TEXT,
    codice TEXT,                        -- modello predefinito EvviRia (delega, generalita...)
    file_nome TEXT,
    stato TEXT NOT NULL DEFAULT 'bozza',
    versione INTEGER NOT NULL DEFAULT 1,
    obbligatorio INTEGER NOT NULL DEFAULT 0,
    condizione TEXT,
    ordine INTEGER NOT NULL DEFAULT 100,
    struttura TEXT,
    mappa TEXT,
    chat TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0,
    sync INTEGER NOT NULL DEFAULT 0,    -- 0 = da mandare al VPS, 1 = uguale al VPS (SincroModelli.cs)
    file_vps TEXT                       -- impronte dei file già sul VPS
);
-- ogni modifica fatta dal programma rimette il modello ""da mandare""; la sincronizzazione scrive sync = -1 e poi 1
CREATE TRIGGER modelli_da_mandare AFTER UPDATE ON modelli_moduli WHEN NEW.sync = OLD.sync AND NEW.sync != 0
BEGIN UPDATE modelli_moduli SET sync = 0 WHERE id = NEW.id; END;
CREATE TABLE pratica_dati_moduli (
    pratica_id TEXT NOT NULL,
    chiave TEXT NOT NULL,
    valore TEXT,
    PRIMARY KEY (pratica_id, chiave)
);
CREATE TABLE pratica_allegati (
    id TEXT PRIMARY KEY,
    pratica_id TEXT NOT NULL,
    tipo TEXT NOT NULL,                 -- modulo | modulo_firmato | ci_defunto | ci_dichiarante | ci_soggetto | delega | altro
    nome TEXT,
    file TEXT NOT NULL,
    mime TEXT NOT NULL,
    dimensione INTEGER,
    sha256 TEXT,
    origine TEXT NOT NULL DEFAULT 'pc', -- pc | firma | telefono
    created_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_allegati_pratica ON pratica_allegati(pratica_id);
CREATE TABLE pratica_moduli_compilati (
    id TEXT PRIMARY KEY,
    pratica_id TEXT NOT NULL,
    modello_id TEXT NOT NULL,
    modello_versione INTEGER,
    nome TEXT,
    dati TEXT NOT NULL,                 -- cifrati (valori, soggetti, aggiuntivi)
    stato TEXT NOT NULL,                -- compilato | firmato | sostituito
    allegato_id TEXT,
    allegato_firmato_id TEXT,
    firmato_at TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE INDEX ix_compilati_pratica ON pratica_moduli_compilati(pratica_id);",

        // --- 10: direttore tecnico, incaricato, personale, mezzi, funerale dettagliato ---
        @"CREATE TABLE personale (
    id TEXT PRIMARY KEY,
    cognome TEXT NOT NULL,
    nome TEXT,
    ruolo TEXT,                         -- direttore_tecnico | operatore | autista | impiegato | altro
    qualifica TEXT,                     -- Direttore tecnico, Addetto al trasporto funebre…
    luogo_nascita TEXT,
    data_nascita TEXT,
    attestato_ente TEXT,
    attestato_data TEXT,
    telefono TEXT,
    predefinito TEXT,                   -- direttore | istanza | (vuoto): si assegna da solo alle pratiche nuove
    attivo INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE mezzi (
    id TEXT PRIMARY KEY,
    tipo TEXT NOT NULL DEFAULT 'carro_funebre', -- carro_funebre | carro_fioriera | furgone | auto_scorta | altro
    targa TEXT NOT NULL,
    marca_modello TEXT,
    anno TEXT,
    colore TEXT,
    autorizzazione TEXT,
    note TEXT,
    attivo INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE pratica_personale (pratica_id TEXT NOT NULL, personale_id TEXT NOT NULL, PRIMARY KEY (pratica_id, personale_id));
CREATE TABLE pratica_mezzi (pratica_id TEXT NOT NULL, mezzo_id TEXT NOT NULL, PRIMARY KEY (pratica_id, mezzo_id));
ALTER TABLE pratiche ADD COLUMN direttore_id TEXT;
ALTER TABLE pratiche ADD COLUMN verbale_dichiarante_id TEXT;
ALTER TABLE pratiche ADD COLUMN istanza_incaricato_id TEXT;
ALTER TABLE pratiche ADD COLUMN trasporto_inizio TEXT;      -- aaaa-mm-ggThh:mm
ALTER TABLE pratiche ADD COLUMN autorizzazione_data TEXT;
ALTER TABLE pratiche ADD COLUMN autorizzazione_comune TEXT;
ALTER TABLE pratiche ADD COLUMN numero_funerale TEXT;
ALTER TABLE pratiche ADD COLUMN numero_certificati TEXT;
ALTER TABLE pratiche ADD COLUMN fuori_sede TEXT;            -- '1' = sì",

        // --- 11: utenti dell'applicazione (la porta d'accesso, Utenti.cs) ---
        @"CREATE TABLE utenti (
    id TEXT PRIMARY KEY,
    nome TEXT NOT NULL,
    ruolo TEXT NOT NULL DEFAULT 'operatore', -- amministratore | operatore
    permessi TEXT,                      -- aree separate da virgola: pratiche, foto, documenti
    pin_hash TEXT NOT NULL,             -- sale e impronta PBKDF2 del PIN, mai il PIN
    attivo INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0
);",
    };
}
