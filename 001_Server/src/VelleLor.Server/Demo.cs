/*
 * Turns on a demo mode when a marker file is present and, in that mode, adds middleware that stops
 * requests for graphics, several admin pages, some AI endpoints and the update installer. Imposta
 * must run before Usa, because Usa reads Attiva only once, when the middleware is registered.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VelleLor.Server;

/// <summary>Versione dimostrativa: se nella cartella dati c'è il file "versione-demo" sono bloccate
/// grafica (manifesto e ricordino) e intelligenza artificiale.</summary>
public static class Demo
{
    public static bool Attiva { get; private set; }
    public const string Messaggio = "Nella versione dimostrativa questa funzione è bloccata. È inclusa in VelleLor completo.";

    /// <summary>
    /// Only checks that the file exists; its contents are ignored.
    /// </summary>
    public static void Imposta(string cartellaDati) =>
        Attiva = File.Exists(Path.Combine(cartellaDati, "versione-demo"));

    /// <summary>
    /// Prefix checks ignore case, so "/API/grafica/x" is blocked too. Example:
    /// "/admin/pratiche/7/manifesto" is blocked, while "/admin/pratiche/7" is not.
    /// </summary>
    public static bool Bloccato(string p) =>
        new[] { "/grafica/", "/api/grafica", "/admin/manifesti", "/admin/api/", "/api/ai/ritocco", "/api/ai/preventivo", "/api/ai/ricarica", "/api/aggiornamento/installa" }
            .Any(x => p.StartsWith(x, StringComparison.OrdinalIgnoreCase))
        || (p.StartsWith("/admin/pratiche/", StringComparison.OrdinalIgnoreCase)
            && (p.Contains("/manifest", StringComparison.OrdinalIgnoreCase) || p.Contains("/ricordino", StringComparison.OrdinalIgnoreCase)));

    public static void Usa(WebApplication app)
    {
        // Outside demo mode no middleware is added, so setting Attiva later has no effect.
        if (!Attiva) return;
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path.Value ?? "";
            if (Bloccato(p))
            {
                // Page paths are redirected to a client-side fragment, and every other blocked
                // path gets 403 with a JSON message.
                if (p.StartsWith("/grafica/", StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Response.Redirect("/#bloccato/grafica");
                    return;
                }
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(new { demo = Messaggio, bloccato = true });
                return;
            }
            await next();
        });
    }
}
