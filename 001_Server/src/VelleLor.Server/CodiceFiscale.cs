using System.Text;

namespace VelleLor.Server;

/// <summary>Il codice fiscale delle persone fisiche, secondo le regole ufficiali.</summary>
public static class CodiceFiscale
{
    private const string Mesi = "ABCDEHLMPRST";
    private const string Vocali = "AEIOU";

    // Valore dei caratteri in posizione dispari (1ª, 3ª…): A/0, B/1, … Z
    private static readonly int[] Dispari =
        { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 };

    public static string Calcola(string cognome, string nome, char sesso, DateTime nascita, string codiceCatastale)
    {
        var cf = Tre(cognome, false) + Tre(nome, true)
                 + (nascita.Year % 100).ToString("00") + Mesi[nascita.Month - 1]
                 + (nascita.Day + (sesso == 'F' ? 40 : 0)).ToString("00")
                 + codiceCatastale.ToUpperInvariant();
        return cf + Controllo(cf);
    }

    /// <summary>Il carattere di controllo torna (anche con le lettere dell'omocodia al posto delle cifre).</summary>
    public static bool Valido(string cf)
    {
        cf = cf.ToUpperInvariant();
        return cf.Length == 16 && cf.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9') && Controllo(cf[..15]) == cf[15];
    }

    // Consonanti, poi vocali, poi X; per il nome con quattro o più consonanti la 1ª, la 3ª e la 4ª.
    private static string Tre(string s, bool nome)
    {
        var lettere = new string(s.Normalize(NormalizationForm.FormD).ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z').ToArray());
        var consonanti = lettere.Where(c => !Vocali.Contains(c)).ToList();
        if (nome && consonanti.Count >= 4) return $"{consonanti[0]}{consonanti[2]}{consonanti[3]}";
        return new string(consonanti.Concat(lettere.Where(c => Vocali.Contains(c))).Concat("XXX").Take(3).ToArray());
    }

    private static char Controllo(string quindici)
    {
        var somma = 0;
        for (var i = 0; i < 15; i++)
        {
            var c = quindici[i];
            var k = char.IsDigit(c) ? c - '0' : c - 'A';
            somma += i % 2 == 0 ? Dispari[k] : k;
        }
        return (char)('A' + somma % 26);
    }
}
