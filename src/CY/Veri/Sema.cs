/*
 * Loads the schema from JSON: tables with their fields, options and defaults, plus titles for
 * actions, pages, reports and documents. The constructor reads required keys with GetProperty,
 * which throws when a key is missing. Optional keys are read with TryGetProperty, which leaves
 * null, false or an empty list. Gomulu reads the sema.json embedded in the assembly, and name
 * lookups use exact, case-sensitive comparison.
 */
using System.IO;
using System.Text.Json;

namespace CY.Veri;

/// <summary>Bir alanın şema tanımı.</summary>
public sealed class AlanTanimi
{
    public required string Ad { get; init; }
    public required string Etiket { get; init; }
    /// <summary>metin, tam, ondalik, tarih, zaman, bayrak, secim, coklu, ref, dosya.</summary>
    public required string Tur { get; init; }
    public string? Ref { get; init; }
    public bool Zorunlu { get; init; }
    public bool Sanal { get; init; }
    public bool Toplam { get; init; }
    /// <summary>Otomatik numara öneki (ORD-, TH-…).</summary>
    public string? Otomatik { get; init; }
    public object? Varsayilan { get; init; }
    public IReadOnlyList<(string Deger, string Etiket)> Secenekler { get; init; } = [];
    /// <summary>Tabloda sütunu olan alan.</summary>
    public bool Saklanir => !Sanal;
    /// <summary>
    /// The SQL column type is INTEGER for integers, flags and references, REAL for decimals, and
    /// TEXT for every other type, dates included.
    /// </summary>
    public string SutunTuru => Tur switch { "tam" or "bayrak" or "ref" => "INTEGER", "ondalik" => "REAL", _ => "TEXT" };
}

/// <summary>Bir tablonun şema tanımı.</summary>
public sealed class TabloTanimi
{
    public required string Ad { get; init; }
    public required string Baslik { get; init; }
    public string? Gorunum { get; init; }
    public IReadOnlyList<string> Yazma { get; init; } = [];
    /// <summary>Çerçevenin kendi tablosu (kullanıcı, ayar, işlem kaydı): gezintide listelenmez.</summary>
    public bool Sistem { get; init; }
    /// <summary>Kalem tablosu ve üst anahtar (tahakkuk → tahakkuk_kalem.tahakkuk_id).</summary>
    public (string Tablo, string Anahtar)? Kalem { get; init; }
    public required IReadOnlyList<AlanTanimi> Alanlar { get; init; }
    /// <summary>
    /// Exact ordinal match, unlike the case-insensitive field keys of Kayit.
    /// </summary>
    public AlanTanimi? Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad);
    public IEnumerable<AlanTanimi> Saklananlar => Alanlar.Where(a => a.Saklanir);
}

/// <summary>sema.json: tablolar, alanlar, seçenekler, varsayılanlar; sayfa, rapor ve belge başlıkları.</summary>
public sealed class Sema
{
    public IReadOnlyList<TabloTanimi> Tablolar { get; }
    public IReadOnlyDictionary<string, string> Islemler { get; }
    public IReadOnlyDictionary<string, string> Sayfalar { get; }
    public IReadOnlyDictionary<string, string> Raporlar { get; }
    public IReadOnlyDictionary<string, (string Baslik, string Tablo)> Belgeler { get; }

    public TabloTanimi? Tablo(string ad) => Tablolar.FirstOrDefault(t => t.Ad == ad);

    /// <summary>
    /// Every value must be a JSON string, since GetString throws for other kinds.
    /// </summary>
    static Dictionary<string, string> Sozluk(JsonElement e) => e.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);
    static string? Metin(JsonElement e, string ad) => e.TryGetProperty(ad, out var v) ? v.GetString() : null;
    /// <summary>
    /// A missing key means false; a present value must be a JSON boolean.
    /// </summary>
    static bool Bayrak(JsonElement e, string ad) => e.TryGetProperty(ad, out var v) && v.GetBoolean();

    public Sema(string json)
    {
        // Every element is copied out with ToList before the document is disposed at the end of
        // the constructor; a lazy Select would read JsonElements after disposal and throw
        // ObjectDisposedException.
        using var belge = JsonDocument.Parse(json);
        var kok = belge.RootElement;
        // Tables and fields keep their JSON order.
        Tablolar = kok.GetProperty("tablolar").EnumerateObject().Select(t => new TabloTanimi
        {
            Ad = t.Name,
            Baslik = Metin(t.Value, "baslik")!,
            Gorunum = Metin(t.Value, "gorunum"),
            Sistem = Bayrak(t.Value, "sistem"),
            Yazma = t.Value.GetProperty("yazma").EnumerateArray().Select(r => r.GetString()!).ToList(),
            Kalem = t.Value.TryGetProperty("kalem", out var k) ? (Metin(k, "tablo")!, Metin(k, "anahtar")!) : null,
            Alanlar = t.Value.GetProperty("alanlar").EnumerateObject().Select(a => new AlanTanimi
            {
                Ad = a.Name,
                Etiket = Metin(a.Value, "etiket")!,
                Tur = Metin(a.Value, "tur")!,
                Ref = Metin(a.Value, "ref"),
                Zorunlu = Bayrak(a.Value, "zorunlu"),
                Sanal = Bayrak(a.Value, "sanal"),
                Toplam = Bayrak(a.Value, "toplam"),
                Otomatik = Metin(a.Value, "otomatik"),
                Varsayilan = a.Value.TryGetProperty("varsayilan", out var v) ? (v.ValueKind == JsonValueKind.Number ? v.GetInt64() : v.GetString()) : null,
                Secenekler = a.Value.TryGetProperty("secenekler", out var s) ? s.EnumerateObject().Select(o => (o.Name, o.Value.GetString()!)).ToList() : [],
            }).ToList(),
        }).ToList();
        Islemler = Sozluk(kok.GetProperty("islemler"));
        Sayfalar = Sozluk(kok.GetProperty("sayfalar"));
        Raporlar = Sozluk(kok.GetProperty("raporlar"));
        // Each document entry gives a title and the table it applies to; KayitBelgesi uses the
        // title and falls back to the key when a document is missing here.
        Belgeler = kok.GetProperty("belgeler").EnumerateObject().ToDictionary(p => p.Name, p => (Metin(p.Value, "baslik")!, Metin(p.Value, "tablo")!));
    }

    /// <summary>Programla gömülü gelen sema.json.</summary>
    public static Sema Gomulu()
    {
        var derleme = typeof(Sema).Assembly;
        // The first resource whose name ends with sema.json is used; if none matches, First throws
        // InvalidOperationException.
        var ad = derleme.GetManifestResourceNames().First(n => n.EndsWith("sema.json", StringComparison.Ordinal));
        using var akis = derleme.GetManifestResourceStream(ad)!;
        using var okuyucu = new StreamReader(akis);
        return new Sema(okuyucu.ReadToEnd());
    }
}
