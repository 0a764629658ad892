/*
 * Maps colour names, button styles and icon names to frozen WPF brushes and glyph strings. Uygula
 * runs at startup: it stores the brand colour in ana, which every later "ana" lookup reads, and
 * fills application resources with the named brushes that Ui binds by resource reference. Unknown
 * colour names fall back to the brand colour, and each lookup builds a new brush.
 */
using System.Windows;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Renk, düğme biçimi ve simge adlarının karşılıkları; sayfaların adıyla andığı fırçalar.</summary>
public static class Tema
{
    /// <summary>
    /// This default holds until Uygula copies Marka.Renk here; brushes built earlier keep the
    /// default.
    /// </summary>
    static string ana = "#3d6b4f";

    /// <summary>
    /// Each name pairs a dark tone for text and borders with a light one for backgrounds.
    /// </summary>
    static readonly Dictionary<string, (string Koyu, string Acik)> Renkler = new()
    {
        ["yesil"] = ("#2e7d4f", "#e3f3e8"), ["kirmizi"] = ("#c0392b", "#fbe5e2"), ["sari"] = ("#b7791f", "#fdf3d8"),
        ["mavi"] = ("#2b6cb0", "#e2edf9"), ["gri"] = ("#6b7280", "#eef0f2"), ["turuncu"] = ("#dd6b20", "#fdebdc"),
        ["mor"] = ("#6b46c1", "#ede7f8"), ["turkuaz"] = ("#0f8b8d", "#dff3f3"),
    };

    static readonly Dictionary<string, string> Simgeler = new()
    {
        ["bilgi"] = "\uE946", ["cikis"] = "\uE7E8", ["cuzdan"] = "\uE8C7", ["fis"] = "\uE8A5", ["giris"] = "\uE8FA",
        ["hesap"] = "\uE8EF", ["ileri"] = "\uE72A", ["indir"] = "\uE896", ["kalkan"] = "\uEA18", ["kalp"] = "\uEB51",
        ["kaydet"] = "\uE74E", ["kilit"] = "\uE72E", ["kullanici"] = "\uE77B", ["kullanicilar"] = "\uE716", ["kutu"] = "\uE7B8",
        ["liste"] = "\uEA37", ["mesaj"] = "\uE8BD", ["nabiz"] = "\uE95E", ["onay"] = "\uE930", ["para"] = "\uE825",
        ["saat"] = "\uE823", ["saglik"] = "\uE95E", ["takvim"] = "\uE787", ["tik"] = "\uE73E", ["uyari"] = "\uE7BA",
        ["yaprak"] = "\uE8F7", ["yatak"] = "\uE80F", ["yazdir"] = "\uE749", ["yenile"] = "\uE72C", ["zil"] = "\uEA8F",
    };

    public static readonly FontFamily SimgeYazitipi = new("Segoe MDL2 Assets");

    /// <summary>
    /// Frozen brushes are immutable and usable from any thread; a malformed hex string makes
    /// ColorConverter throw.
    /// </summary>
    static SolidColorBrush Firca(string hex) { var f = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); f.Freeze(); return f; }

    /// <summary>Renk adının koyu fırçası ("ana": marka rengi; "": şeffaf).</summary>
    public static Brush Renk(string? ad) => ad switch
    {
        "ana" => Firca(ana),
        null or "" => Brushes.Transparent,
        _ => Renkler.TryGetValue(ad, out var r) ? Firca(r.Koyu) : Firca(ana),
    };
    /// <summary>Renk adının açık (zemin) fırçası.</summary>
    public static Brush AcikRenk(string? ad) => ad switch
    {
        "ana" => Firca("#e6efe9"),
        null or "" => Firca("#f3f4f6"),
        _ => Renkler.TryGetValue(ad, out var r) ? Firca(r.Acik) : Firca("#e6efe9"),
    };
    /// <summary>
    /// Null or unknown names give empty text, so no glyph is drawn.
    /// </summary>
    public static string Simge(string? ad) => ad is not null && Simgeler.TryGetValue(ad, out var s) ? s : string.Empty;

    /// <summary>Düğme biçimi: zemin, yazı ve kenar fırçaları.</summary>
    public static (Brush Zemin, Brush Yazi, Brush Kenar) Dugme(string stil) => stil switch
    {
        "ana" => (Renk("ana"), Brushes.White, Renk("ana")),
        "basari" => (Renk("yesil"), Brushes.White, Renk("yesil")),
        "tehlike" => (Renk("kirmizi"), Brushes.White, Renk("kirmizi")),
        "hayalet" => (Brushes.Transparent, Renk("ana"), Brushes.Transparent),
        _ => (Brushes.White, Renk("ana"), Firca("#cfd8d3")),
    };

    /// <summary>Uygulamanın kaynaklarına sayfaların adıyla andığı fırçaları ekler.</summary>
    public static void Uygula(Application uygulama, Marka marka)
    {
        // This must come before the lines below so that AccentBrush and every "ana" lookup see the
        // brand colour.
        ana = marka.Renk;
        var k = uygulama.Resources;
        // These keys are the ones Ui binds with SetResourceReference, such as CardBrush,
        // LineBrush, MutedBrush and CardAltBrush.
        k["DangerBrush"] = Renk("kirmizi");
        k["MutedBrush"] = Firca("#6b7280");
        k["OkBrush"] = Renk("yesil"); k["OkLightBrush"] = AcikRenk("yesil");
        k["WarnBrush"] = Renk("sari"); k["WarnLightBrush"] = AcikRenk("sari");
        k["InfoBrush"] = Renk("mavi"); k["InfoLightBrush"] = AcikRenk("mavi");
        k["CardBrush"] = Brushes.White; k["CardAltBrush"] = Firca("#f6f8f7");
        k["LineBrush"] = Firca("#dfe5e1"); k["PageBrush"] = Firca("#f1f4f2");
        k["AccentBrush"] = Renk("ana");
    }
}
