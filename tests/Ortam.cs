using CY.Arayuz;
using CY.Veri;

namespace BrameLor.Tests;

/// <summary>Programın kendi açtığı gibi açılan geçici veritabanı (Baslat.UygulamaAc, BrameLorSektoru, gömülü şema).</summary>
public sealed class Ortam : IDisposable
{
    readonly string yol = Baslat.GeciciVeriYolu();
    public Uygulama App { get; }

    public Ortam(bool demo = true)
    {
        App = Baslat.UygulamaAc(new BrameLorSektoru(), yol);
        if (demo) Baslat.DemoYukle(App);
    }

    public void Dispose()
    {
        App.Dispose();
        Directory.Delete(Path.GetDirectoryName(yol)!, true);
    }

    /// <summary>İşlemin Hata iletisi; hata yoksa test başarısız.</summary>
    public static string Hatasi(Action islem) => Assert.Throws<Hata>(islem).Message;
    public static string Hatasi<T>(Action islem) where T : Hata => Assert.Throws<T>(islem).Message;

    public static string Gun(int n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Kurumda yeni bir gündüzlü sakin (yatak gerekmez), kabulü verilen günde.</summary>
    public long KurumdaSakin(string ad, string kabul, string odeme = "ozel_aile")
    {
        var id = App.Kaydet("sakin", new Kayit { ["ad_soyad"] = ad, ["cinsiyet"] = "kadin", ["hizmet_turu"] = "gunduzlu_yasli", ["odeme_kaynagi"] = odeme });
        App.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = id, ["tur"] = "kabul", ["baslangic"] = kabul });
        return id;
    }
}
