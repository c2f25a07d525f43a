using VelleLor.Server;

internal class Program
{
    private static void Main(string[] args)
    {
        // --porta N: scegli tu la porta d'avvio. Senza, resta l'8080.
        int porta = int.TryParse(Environment.GetCommandLineArgs().SkipWhile(a => a != "--porta").Skip(1).FirstOrDefault(), out var p) ? p : 8080;
        var app = StudioServer.Crea(args, null, porta);
        app.Run();
    }
}
