// SOSTITUTO LOCALE (stand-in) del CDN dei santini di EvviRia: il catalogo si fa dalle immagini che
// stanno in evviria/santi/{chiave}/ (segnaposti bianchi) e le immagini si servono sotto la base del catalogo.
using System.Security.Cryptography;

namespace EvviRia;

/// <summary>
/// Builds the catalogue on each request from the local santi subfolders, hashing each colorata and
/// trasparente PNG, and serves those files by key and name, or answers 404.
/// </summary>
public static class Santi
{
    private const string Base = "/studio/libreria/santi/file";

    private static string Cartella => Path.Combine(EvviRiaLocale.Cartella, "santi");

    public static void Registra(WebApplication app)
    {
        app.MapGet("/studio/libreria/santi/catalogo.json", () =>
        {
            var voci = Directory.GetDirectories(Cartella).OrderBy(d => d).Select(d =>
            {
                var chiave = Path.GetFileName(d);
                object Voce(string tipo)
                {
                    var f = Path.Combine(d, tipo + ".png");
                    return new
                    {
                        nome = tipo + ".png",
                        sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
                        @byte = new FileInfo(f).Length,
                        miniatura = tipo + "-mini.png",
                    };
                }
                // "san-francesco-12" → "San Francesco"
                var nome = string.Join(' ', chiave.Split('-').Where(x => !x.All(char.IsDigit))
                    .Select(x => char.ToUpperInvariant(x[0]) + x[1..]));
                return new { chiave, nome, categoria = "Santi", file = new { colorata = Voce("colorata"), trasparente = Voce("trasparente") } };
            }).ToList();
            return Results.Ok(new { versione = "1", @base = Base, voci });
        });
        app.MapGet(Base + "/{chiave}/{file}", (string chiave, string file) =>
        {
            var f = Path.Combine(Cartella, Path.GetFileName(chiave), Path.GetFileName(file));
            return File.Exists(f) ? Results.File(f, "image/png") : Results.NotFound();
        });
    }
}
