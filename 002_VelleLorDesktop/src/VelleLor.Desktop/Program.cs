namespace VelleLor.Desktop;

/// <summary>
/// L'applicazione desktop nativa: avvia il server interno, poi apre una
/// finestra WebView2 verso l'indirizzo locale. Al termine, il server viene fermato.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // primaIstanza is false when another process already owns this named mutex.
        var istanzaUnica = new Mutex(true, "VelleLor-istanza-unica", out bool primaIstanza);
        try
        {
            if (!primaIstanza)
            {
                MessageBox.Show("VelleLor è già aperto.", "VelleLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ApplicationConfiguration.Initialize();

            int porta = PortaLibera(8080);

            Microsoft.AspNetCore.Builder.WebApplication app;
            try
            {
                app = Server.StudioServer.Crea(args, null, porta);
                app.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception errore)
            {
                MessageBox.Show("Il programma non è riuscito ad avviarsi:\n\n" + errore.Message, "VelleLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                Application.Run(new FinestraPrincipale($"http://127.0.0.1:{porta}/"));
            }
            finally
            {
                // This runs after Application.Run returns, that is, once the window closes, even
                // if the run threw.
                app.StopAsync().GetAwaiter().GetResult();
            }
        }
        finally
        {
            istanzaUnica.Dispose();
        }
    }

    private static int PortaLibera(int preferita)
    {
        // Tries ports 8080 to 8129 on all interfaces. The first port that binds is released and
        // returned, and ports that throw SocketException are skipped.
        for (int p = preferita; p < preferita + 50; p++)
        {
            try
            {
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, p);
                l.Start();
                l.Stop();
                return p;
            }
            catch (System.Net.Sockets.SocketException) { }
        }
        // Port 0 asks the system for any free loopback port.
        var anyPort = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        anyPort.Start();
        int libera = ((System.Net.IPEndPoint)anyPort.LocalEndpoint).Port;
        anyPort.Stop();
        return libera;
    }
}
