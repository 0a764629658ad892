/*
 * Holds the callbacks a sector module registers: computed fields, save and delete hooks, detail
 * panels, row colours, defaults, dashboard cards, reports, pages, document writers and conditions,
 * action names, a demo loader and tests. The registration methods only store callbacks, and other
 * code reads the internal dictionaries. List-valued hooks accumulate per table in registration
 * order, while keyed ones are replaced by a later registration with the same key.
 */
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Sektörün kancaları, hesaplanan alanları, sayfaları, raporları, belgeleri, demo yükleyicisi ve testleri.</summary>
public class Davranis
{
    internal readonly Dictionary<(string Tablo, string Alan), Func<Kayit, Uygulama, object?>> Sanallar = new();
    internal readonly Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> Oncesi = new();
    internal readonly Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> Sonrasi = new();
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilOncesi = new();
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonrasi = new();
    internal readonly Dictionary<string, List<Func<Kayit, Uygulama, object?>>> Detaylar = new();
    internal readonly Dictionary<string, Func<Kayit, Uygulama, string?>> Renkler = new();
    internal readonly Dictionary<(string Tablo, string Alan), Func<Uygulama, object?>> Varsayilanlar = new();
    /// <summary>
    /// Sorted by sira, so cards enumerate in ascending order; reusing a number replaces that card.
    /// </summary>
    internal readonly SortedDictionary<int, Func<Uygulama, object?>> Kartlar = new();
    internal readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar = new();
    internal readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar = new();
    internal readonly Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari = new();
    internal readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari = new();
    internal readonly Dictionary<string, string> IslemAdlari = new();
    internal Action<Uygulama>? DemoYukleyici;
    internal readonly List<(string Ad, Action<Uygulama> Govde)> Testler = new();

    static void Ekle<T>(Dictionary<string, List<T>> d, string tablo, T f)
    {
        // The list is created on the first registration for a table.
        if (!d.TryGetValue(tablo, out var l)) d[tablo] = l = new();
        l.Add(f);
    }
    /// <summary>
    /// A table with no hooks gets an empty list, and no dictionary entry is added.
    /// </summary>
    internal static IReadOnlyList<T> Al<T>(Dictionary<string, List<T>> d, string tablo) => d.TryGetValue(tablo, out var l) ? l : [];

    /// <summary>
    /// Keyed by table and field together, so the same field name can be computed differently per
    /// table.
    /// </summary>
    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesapla) => Sanallar[(tablo, alan)] = hesapla;
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Ekle(Oncesi, tablo, f);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Ekle(Sonrasi, tablo, f);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilOncesi, tablo, f);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilSonrasi, tablo, f);
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> f) => Ekle(Detaylar, tablo, f);
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => Renkler[tablo] = f;
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> f) => Varsayilanlar[(tablo, alan)] = f;
    public void PanoOzel(int sira, Func<Uygulama, object?> f) => Kartlar[sira] = f;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object?> f) => Raporlar[ad] = f;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> f) => BelgeYazicilari[belge] = f;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> f) => Sayfalar[ad] = f;
    public void IslemAdi(string islem, string ad) => IslemAdlari[islem] = ad;
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = yukle;
    /// <summary>
    /// Tests are a list, so duplicate names are kept in registration order.
    /// </summary>
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}
