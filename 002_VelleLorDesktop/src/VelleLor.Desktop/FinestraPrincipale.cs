/*
 * Hosts the local application page in a WebView2 control that fills a Windows Forms window. The
 * constructor only stores the address and sets up the window. The browser engine is created later,
 * on Load, by AvviaAsync. AvviaAsync then attaches handlers that keep navigation on the address
 * prefix, send http/https links elsewhere to the system browser through ApriFuori, and turn each
 * download into a Windows "Save as" dialog. If the WebView2 runtime is missing, a warning is shown
 * and the window closes.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelleLor.Desktop;

/// <summary>
/// La finestra nativa: contiene la pagina dell'applicazione (mostrata in WebView2) e gestisce
/// il salvataggio di file tramite le normali finestre di Windows.
/// </summary>
internal sealed class FinestraPrincipale : Form
{
    private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
    /// <summary>
    /// Base address of the local page. Any navigation whose URI starts with this text, ignoring
    /// case, stays inside the window.
    /// </summary>
    private readonly string _indirizzo;

    public FinestraPrincipale(string indirizzo)
    {
        _indirizzo = indirizzo;
        Text = "VelleLor";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new Size(1024, 700);
        Size = new Size(1440, 900);
        StartPosition = FormStartPosition.CenterScreen;
        // The window starts maximized. The 1440×900 size and the centring apply when the user
        // restores it, and it can never shrink below 1024×700.
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(13, 17, 40);
        Controls.Add(_web);
        // The engine is set up once the window has loaded, not in the constructor.
        Load += async (_, _) => await AvviaAsync();
    }

    private async Task AvviaAsync()
    {
        try
        {
            // Cartella dati dell'applicazione (dove WebView2 salva cache e impostazioni)
            string dati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelleLor", "webview");
            var ambiente = await CoreWebView2Environment.CreateAsync(null, dati, new CoreWebView2EnvironmentOptions { Language = "it-IT" });
            // CoreWebView2 and its Settings are not available until this await completes, so every
            // line below depends on it.
            await _web.EnsureCoreWebView2Async(ambiente);

            var impostazioni = _web.CoreWebView2.Settings;
            impostazioni.AreDevToolsEnabled = false;
            impostazioni.IsStatusBarEnabled = false;
            impostazioni.AreBrowserAcceleratorKeysEnabled = true;
            impostazioni.IsZoomControlEnabled = true;

            // I link che si aprono in una nuova finestra → nel browser del computer
            _web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                ApriFuori(e.Uri);
            };

            // Non lasciare che la finestra navighi verso siti esterni:
            // tutto ciò che non è la pagina dell'applicazione, si apre nel browser.
            _web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // Inline data:, blob: and about: URIs pass through untouched, so generated content
                // such as blob downloads can still load.
                if (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                    || e.Uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                    || e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                    return;
                if (!e.Uri.StartsWith(_indirizzo, StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    ApriFuori(e.Uri);
                }
            };

            // Download ("Salva PDF"…) → finestra "Salva con nome..." di Windows
            _web.CoreWebView2.DownloadStarting += (_, e) =>
            {
                // The deferral keeps WebView2 waiting for the user's choice while the dialog is
                // posted to the UI thread. This lets the handler itself return at once.
                CoreWebView2Deferral rinvio = e.GetDeferral();
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        string nome = Path.GetFileName(e.ResultFilePath);
                        // Example: a ResultFilePath ending in Report.PDF gives nome "Report.PDF"
                        // and estensione "pdf", which selects the PDF filter.
                        string estensione = Path.GetExtension(nome).TrimStart('.').ToLowerInvariant();
                        using var finestra = new SaveFileDialog
                        {
                            FileName = nome,
                            InitialDirectory = Path.GetDirectoryName(e.ResultFilePath),
                            Filter = estensione switch
                            {
                                "pdf" => "Documento PDF (*.pdf)|*.pdf",
                                "png" => "Immagine PNG (*.png)|*.png",
                                "jpg" or "jpeg" => "Immagine JPEG (*.jpg)|*.jpg;*.jpeg",
                                _ => "Tutti i file (*.*)|*.*"
                            },
                            OverwritePrompt = true,
                            Title = "Salva con nome"
                        };
                        // On OK the file is saved to the chosen path and the default download UI
                        // is suppressed. Any other answer cancels the download.
                        if (finestra.ShowDialog(this) == DialogResult.OK)
                        {
                            e.ResultFilePath = finestra.FileName;
                            e.Handled = true;
                        }
                        else
                            e.Cancel = true;
                    }
                    finally
                    {
                        // This runs even if the dialog throws, so the download never stays
                        // suspended.
                        rinvio.Complete();
                    }
                }));
            };

            _web.CoreWebView2.Navigate(_indirizzo);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "Manca un componente di Windows (Microsoft Edge WebView2).\n\nScaricalo gratis da https://go.microsoft.com/fwlink/p/?LinkId=2124703, installalo e riapri VelleLor.",
                "VelleLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
    }

    private static void ApriFuori(string uri)
    {
        // Only absolute http or https URIs are opened through the shell. Any other scheme, or
        // malformed text, is silently dropped.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
            Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true });
    }
}
