/*
 * Static entry points that other code uses to navigate and edit through the open main window.
 * Navigation calls forward to AnaPencere and throw InvalidOperationException when no window is
 * registered. Edits open FormPenceresi modally, and KayitIslemleri turns Hata into a message box.
 */
using System.Diagnostics;
using System.Windows;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencerede gezinti: sayfa, kayıt ayrıntısı, form, liste, rapor ve belge.</summary>
public static class Gezgin
{
    internal static AnaPencere? Pencere { get; set; }
    static AnaPencere P => Pencere ?? throw new InvalidOperationException("Ana pencere açık değil.");
    static Uygulama App => P.App;

    public static void Sayfa(string ad, object? parametreler = null) => P.SayfaAc(ad, parametreler, rapor: false);
    public static void Rapor(string ad) => P.SayfaAc(ad, null, rapor: true);
    public static void Ac(string tablo, long id) => P.DetayAc(tablo, id);
    public static void Liste(string tablo, object? filtre = null) => P.ListeAc(tablo, filtre);
    public static void Yenile() => P.Yenile();

    /// <summary>
    /// True only when the form was saved.
    /// </summary>
    public static bool Duzenle(string tablo, long id) => FormPenceresi.Goster(App, tablo, id, null) is not null;
    public static long? YeniKayit(string tablo, object? onDegerler = null) => FormPenceresi.Goster(App, tablo, null, onDegerler);

    /// <summary>Belgeyi kaydın d.BelgeYaz kaydıyla doldurur, PDF'i dışa aktarım klasörüne yazar ve açar.</summary>
    public static void Yazdir(string tablo, long id, string belge) =>
        KayitIslemleri.Dene(App, () => DisaAktar.Pdf(App, BelgeServisi.KayitBelgesi(App, tablo, id, belge), $"{belge}-{App.GorunumAdi(tablo, id)}-{id}"));
}

public static class Ileti
{
    /// <summary>Adresi kabukla açar.</summary>
    public static void Baglanti(string adres)
    {
        // Blank addresses are ignored; others are opened through the shell.
        if (!string.IsNullOrWhiteSpace(adres)) Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
    }

    internal static void Uyar(string mesaj) => MessageBox.Show(mesaj, "Kaydedilemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
}

public static class KayitIslemleri
{
    /// <summary>İşlemi çalıştırır; Hata'da iletiyi gösterip false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (DogrulamaHatasi d) { Ileti.Uyar(string.Join("\n", d.Hatalar.Values.Prepend(d.Message).Distinct())); }
        catch (Hata h) { Ileti.Uyar(h.Message); }
        return false;
    }

    /// <summary>Tablonun açık görünümlerini yeniler (id 0: her kayıt).</summary>
    public static void Duyur(string tablo, long id = 0) => Gezgin.Pencere?.Duyur(tablo, id);
}
