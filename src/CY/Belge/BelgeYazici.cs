/*
 * Collects a printable document as an ordered list of typed blocks and fills it from a stored
 * record. The builder methods only append blocks, and nested boxes and columns get their own
 * BelgeYazici, filled by a callback. BelgeServisi.Yazici sets the header fields at construction.
 * KayitBelgesi loads the record and runs the writer registered in Davranis, leaving the builder
 * ready for PdfBasici.
 */
using CY.Veri;

namespace CY.Belge;

/// <summary>İmza bloğu: etiket, çizgi ve varsa basılı ad.</summary>
public sealed record Imza(string Etiket, string? Ad = null);

/// <summary>Belgenin blokları; sırayla toplanır, MigraDocCore ile PDF'e basılır. Metinde **kalın**, \n satır sonu.</summary>
public class BelgeYazici
{
    /// <summary>
    /// The printer matches each block by its type and reads only the record's fields.
    /// </summary>
    internal abstract record Blok;
    internal sealed record KutuBlok(string Baslik, string? Metin, BelgeYazici? Icerik) : Blok;
    internal sealed record IkiSutunBlok(BelgeYazici Sol, BelgeYazici Sag) : Blok;
    internal sealed record TanimBlok(IReadOnlyList<(string Etiket, string Deger)> Satirlar) : Blok;
    internal sealed record ParagrafBlok(string Metin) : Blok;
    internal sealed record TabloBlok(IReadOnlyList<string> Basliklar, IReadOnlyList<IReadOnlyList<string?>> Satirlar, IReadOnlyCollection<int> SagaYasli, double? Yukseklik) : Blok;
    internal sealed record ImzaBlok(IReadOnlyList<Imza> Imzalar) : Blok;
    internal sealed record NotBlok(string Metin) : Blok;

    /// <summary>
    /// Blocks print in the order they are added here.
    /// </summary>
    internal readonly List<Blok> Bloklar = new();
    internal string Firma { get; init; } = string.Empty;
    internal string Baslik { get; init; } = string.Empty;
    internal string? AltBaslik { get; init; }
    internal DateTime Tarih { get; init; } = Saat.Bugun;

    /// <summary>
    /// Nested builders keep empty header fields, and only their blocks are read when printing.
    /// </summary>
    static BelgeYazici Doldur(Action<BelgeYazici> f) { var b = new BelgeYazici(); f(b); return b; }

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) => Bloklar.Add(new IkiSutunBlok(Doldur(sol), Doldur(sag)));
    public void Kutu(string baslik, string metin) => Bloklar.Add(new KutuBlok(baslik, metin, null));
    public void Kutu(string baslik, Action<BelgeYazici> icerik) => Bloklar.Add(new KutuBlok(baslik, null, Doldur(icerik)));
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar) => Bloklar.Add(new TanimBlok(satirlar.ToList()));
    public void Paragraf(string metin) => Bloklar.Add(new ParagrafBlok(metin));
    /// <summary>
    /// Rows are materialized with ToList at call time, so a lazy query runs once here; sagaYasli
    /// holds zero-based column indexes to right-align and defaults to none.
    /// </summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar,
        IReadOnlyCollection<int>? sagaYasli = null, object? p4 = null, object? p5 = null, double? satirYuksekligi = null) =>
        Bloklar.Add(new TabloBlok(basliklar, satirlar.ToList(), sagaYasli ?? [], satirYuksekligi));
    public void Imzalar(params string[] etiketler) => Bloklar.Add(new ImzaBlok(etiketler.Select(e => new Imza(e)).ToList()));
    public void Imzalar(params Imza[] imzalar) => Bloklar.Add(new ImzaBlok(imzalar));
    public void Not(string metin) => Bloklar.Add(new NotBlok(metin));
}

/// <summary>
/// Kacis doubles backslashes before escaping stars; in the other order the backslash added before
/// each star would itself be doubled, and "a*b" would print as "a\*b".
/// </summary>
public static class BelgeBicim
{
    /// <summary>Kayıt metnindeki işaretleri kaçışlar: basılırken olduğu gibi görünür.</summary>
    public static string Kacis(string metin) => (metin ?? string.Empty).Replace("\\", "\\\\").Replace("*", "\\*");
}

public static class BelgeServisi
{
    /// <summary>Üst bilgisinde kurum adı, başlık, alt başlık ve tarih olan yeni belge.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik = null, object? p4 = null, DateTime? tarih = null) =>
        new() { Firma = app.Ayar("firma_adi"), Baslik = baslik, AltBaslik = altBaslik, Tarih = tarih ?? Saat.Bugun };

    /// <summary>Bir kaydın belgesini kayıtlı yazıcısıyla doldurur.</summary>
    public static BelgeYazici KayitBelgesi(Uygulama app, string tablo, long id, string belge)
    {
        var k = app.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
        // The checks run in this order: the record exists, a writer is registered for the key,
        // then the optional condition accepts the record; each failure throws Hata.
        if (!app.Davranis.BelgeYazicilari.TryGetValue(belge, out var yaz)) throw new Hata($"Belge tanımlı değil: {belge}");
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(k, app)) throw new Hata("Bu kayıt için belge basılamaz.");
        var baslik = app.Sema.Belgeler.TryGetValue(belge, out var b) ? b.Baslik : belge;
        var yazici = Yazici(app, baslik, app.GorunumAdi(tablo, id));
        yaz(yazici, k, app);
        return yazici;
    }
}
