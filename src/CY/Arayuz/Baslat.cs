using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Programın başlangıcı: WPF programı, --test ya da --ekran. Bu sınıf WPF türü adlandırmaz.</summary>
public static class Baslat
{
    /// <summary>Sektörün kayıtları ve gömülü şemayla veritabanını açar.</summary>
    public static Uygulama UygulamaAc(ArayuzSektoru sektor, string veriYolu)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        return new Uygulama(veriYolu, Sema.Gomulu(), d);
    }

    /// <summary>Demo verisini tek işlemde yükler (sistem kimliğiyle).</summary>
    public static void DemoYukle(Uygulama app)
    {
        if (app.Davranis.DemoYukleyici is { } yukle) app.Db.Islem(() => yukle(app));
    }

    /// <summary>Geçici klasörde yeni bir veritabanı.</summary>
    public static string GeciciVeriYolu() =>
        Path.Combine(Path.GetTempPath(), "BrameLor-" + Guid.NewGuid().ToString("N"), "veri.db");

    public static int Calistir(ArayuzSektoru sektor, string[] args) => args.FirstOrDefault() switch
    {
        "--test" => Testler(sektor),
        "--ekran" => Masaustu.Ekran(sektor, args.Length > 1 ? args[1] : "ekran"),
        _ => Masaustu.Program(sektor),
    };

    /// <summary>Her d.Test yeni bir demo veritabanında, sistem kimliğiyle koşar.</summary>
    static int Testler(ArayuzSektoru sektor)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        int gecen = 0, kalan = 0;
        for (var i = 0; i < d.Testler.Count; i++)
        {
            var yol = GeciciVeriYolu();
            try
            {
                using var app = UygulamaAc(sektor, yol);
                DemoYukle(app);
                app.Davranis.Testler[i].Govde(app);
                Console.WriteLine("GEÇTİ  " + d.Testler[i].Ad);
                gecen++;
            }
            catch (Exception e)
            {
                Console.WriteLine("KALDI  " + d.Testler[i].Ad + ": " + (e is Hata ? e.Message : e.ToString()));
                kalan++;
            }
            finally
            {
                try { Directory.Delete(Path.GetDirectoryName(yol)!, true); } catch (IOException) { }
            }
        }
        Console.WriteLine($"{gecen} passed, {kalan} failed");
        return kalan;
    }
}
