using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VelleLor.Server;

/// <summary>Un comune italiano o uno stato estero: nome, sigla della provincia (EE per l'estero) e codice catastale.</summary>
public sealed record Luogo(string n, string p, string c);

/// <summary>I luoghi di nascita per il codice fiscale, letti da wwwroot/dati/luoghi.json.</summary>
public sealed class Luoghi
{
    private readonly List<Luogo> _luoghi;

    public Luoghi(string percorso)
    {
        _luoghi = File.Exists(percorso)
            ? JsonSerializer.Deserialize<List<Luogo>>(File.ReadAllText(percorso)) ?? new()
            : new();
    }

    /// <summary>Il luogo con quel nome (maiuscole e accenti non contano); la provincia, se c'è, restringe.
    /// Uno solo: è lui. Più d'uno: nessuno e i candidati. Nessuno: nessuno e un elenco vuoto.</summary>
    public (Luogo? l, List<Luogo> candidati) Trova(string nome, string? provincia)
    {
        var cercato = Semplice(nome);
        var trovati = _luoghi.Where(x => Semplice(x.n) == cercato).ToList();
        if (!string.IsNullOrWhiteSpace(provincia))
            trovati = trovati.Where(x => x.p.Equals(provincia.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        return trovati.Count == 1 ? (trovati[0], trovati) : (null, trovati.Count > 1 ? trovati : new List<Luogo>());
    }

    // "Forlì", "FORLI'" e "forli" sono lo stesso comune.
    private static string Semplice(string s)
    {
        var b = new StringBuilder();
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
            if (char.IsLetterOrDigit(ch)) b.Append(char.ToUpperInvariant(ch));
            else if (ch == ' ' || ch == '-') b.Append(' ');
        return string.Join(' ', b.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
