using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ürünün adı, sloganı, rengi ve giriş ekranı maddeleri.</summary>
public sealed class Marka
{
    public string Ad { get; init; } = string.Empty;
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    public string Renk { get; init; } = "#3d6b4f";
    public string Ikon { get; init; } = string.Empty;
    public string Surum { get; init; } = string.Empty;
    /// <summary>"ikon|metin" satırları.</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = [];
}

/// <summary>Ekran görüntüsü senaryosu: "s:sayfa" (parametre: anonim nesne) ya da "v:tablo" (parametre: kayıt id).</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametre = null);

/// <summary>Sektörün çerçeveye verdiği tanım: marka, giriş metinleri, davranışlar ve ekran senaryoları.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => string.Empty;
    public virtual string SektorSatiri => string.Empty;
    public virtual string FirmaEtiketi => string.Empty;
    public virtual string FirmaOrnegi => string.Empty;
    public virtual string DemoFirmaAdi => string.Empty;
    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

/// <summary>Sayfa ve raporların parametreleri; Yenile sayfayı güncel parametrelerle yeniden çizer.</summary>
public sealed class SayfaBaglami
{
    public Dictionary<string, object?> Parametreler { get; } = new();
    /// <summary>Sayfayı barındıran görünümün bağladığı yeniden çizim.</summary>
    public Action? Yenileyici { get; set; }

    public SayfaBaglami(object? parametreler = null)
    {
        foreach (var (ad, deger) in Ozellikler(parametreler)) Parametreler[ad] = deger;
    }

    public object? Al(string ad, object? varsayilan = null) =>
        Parametreler.TryGetValue(ad, out var v) && v is not null ? v : varsayilan;

    public void Yenile() => Yenileyici?.Invoke();

    /// <summary>Anonim nesnenin ya da sözlüğün ad/değer çiftleri.</summary>
    public static IEnumerable<KeyValuePair<string, object?>> Ozellikler(object? nesne) => nesne switch
    {
        null => [],
        IEnumerable<KeyValuePair<string, object?>> s => s,
        _ => nesne.GetType().GetProperties().Select(p => new KeyValuePair<string, object?>(p.Name, p.GetValue(nesne))),
    };
}
