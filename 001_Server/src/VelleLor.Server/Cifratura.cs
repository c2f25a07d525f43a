using System.Security.Cryptography;
using System.Text;

namespace VelleLor.Server;

/// <summary>Cifratura dei documenti e dei dati dei moduli: AES-GCM con la chiave dei dati di questo PC,
/// creata una volta sola e tenuta nella tabella segreti. Nel file cifrato: nonce, tag, dati.</summary>
public static class Cifratura
{
    private const int Nonce = 12, Tag = 16;

    /// <summary>La chiave dei dati (32 byte): se non c'è ancora si crea adesso.</summary>
    public static Task<byte[]> Chiave(Database db)
    {
        using var c = db.Apri();
        using (var crea = c.CreateCommand())
        {
            crea.CommandText = "INSERT OR IGNORE INTO segreti(nome, valore) VALUES ('chiave_dati', $v)";
            crea.Parameters.AddWithValue("$v", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            crea.ExecuteNonQuery();
        }
        using var leggi = c.CreateCommand();
        leggi.CommandText = "SELECT valore FROM segreti WHERE nome = 'chiave_dati'";
        return Task.FromResult(Convert.FromBase64String((string)leggi.ExecuteScalar()!));
    }

    /// <summary>Si assicura della chiave subito, senza far aspettare chi chiama.</summary>
    public static void ProvaOra(Database db) => _ = Task.Run(() => Chiave(db));

    public static async Task<byte[]> Cifra(Database db, byte[] dati)
    {
        using var aes = new AesGcm(await Chiave(db), Tag);
        var uscita = new byte[Nonce + Tag + dati.Length];
        var nonce = uscita.AsSpan(0, Nonce);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, dati, uscita.AsSpan(Nonce + Tag), uscita.AsSpan(Nonce, Tag));
        return uscita;
    }

    public static async Task<byte[]> Decifra(Database db, byte[] cifrato)
    {
        if (cifrato.Length < Nonce + Tag)
            throw new CryptographicException("Il documento è danneggiato e non si può aprire.");
        using var aes = new AesGcm(await Chiave(db), Tag);
        var dati = new byte[cifrato.Length - Nonce - Tag];
        try
        {
            aes.Decrypt(cifrato.AsSpan(0, Nonce), cifrato.AsSpan(Nonce + Tag), cifrato.AsSpan(Nonce, Tag), dati);
        }
        catch (CryptographicException)
        {
            throw new CryptographicException("Il documento non si può aprire: è stato alterato o cifrato su un altro PC.");
        }
        return dati;
    }

    public static async Task<string> CifraTesto(Database db, string testo) =>
        Convert.ToBase64String(await Cifra(db, Encoding.UTF8.GetBytes(testo)));

    public static async Task<string> DecifraTesto(Database db, string testo) =>
        Encoding.UTF8.GetString(await Decifra(db, Convert.FromBase64String(testo)));
}
