/*
 * Starts the WPF side in two ways. Program runs the app on a per-user database behind a login
 * dialog. Ekran loads demo data into a temporary database and saves one PNG per screen scenario.
 * Both create the Application through Uygulama, which applies the theme before any window is
 * built.
 */
using System.IO;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>WPF başlangıcı (yalnız Windows): program ve --ekran görüntüleri. Alanı yoktur; Baslat'ın --test yolu bu sınıfın yöntemlerini derlemez.</summary>
internal static class Masaustu
{
    static Application Uygulama(ArayuzSektoru sektor)
    {
        // Explicit shutdown keeps the application alive when the login dialog closes before any
        // main window exists.
        var a = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(a, sektor.Marka);
        return a;
    }

    public static int Program(ArayuzSektoru sektor)
    {
        var wpf = Uygulama(sektor);
        // Example path: LocalApplicationData, then the Marka.AsciiAd folder, then veri.db.
        var yol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd, "veri.db");
        using var app = Baslat.UygulamaAc(sektor, yol);
        // Without a true dialog result, the program exits with 0 and opens no main window.
        if (new GirisPenceresi(app, sektor).ShowDialog() != true) return 0;
        var ana = new AnaPencere(app, sektor);
        wpf.MainWindow = ana;
        wpf.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return wpf.Run(ana);
    }

    /// <summary>Yeni bir demo veritabanında her senaryoyu ana pencerede açar ve &lt;Ad&gt;.png olarak kaydeder.</summary>
    public static int Ekran(ArayuzSektoru sektor, string klasor)
    {
        var wpf = Uygulama(sektor);
        using var app = Baslat.UygulamaAc(sektor, Baslat.GeciciVeriYolu());
        Baslat.DemoYukle(app);
        Directory.CreateDirectory(klasor);
        var ana = new AnaPencere(app, sektor) { Width = 1440, Height = 900 };
        wpf.MainWindow = ana;
        ana.Show();
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            // Prefix "s:" opens a page with Parametre, and "v:" opens a record detail with
            // Parametre as the id; any other target captures whatever is already shown.
            if (s.Hedef.StartsWith("s:", StringComparison.Ordinal)) ana.SayfaAc(s.Hedef[2..], s.Parametre, rapor: false);
            else if (s.Hedef.StartsWith("v:", StringComparison.Ordinal)) ana.DetayAc(s.Hedef[2..], Cevir.Tam(s.Parametre));
            ana.Resim(Path.Combine(klasor, s.Ad + ".png"));
            Console.WriteLine(s.Ad + ".png");
        }
        ana.Close();
        wpf.Shutdown();
        return 0;
    }
}
