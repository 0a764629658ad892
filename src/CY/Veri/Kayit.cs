/*
 * Defines the record as a case-insensitive field dictionary with typed readers built on Cevir,
 * along with the filter type, the error types and the save options.
 */
namespace CY.Veri;

/// <summary>Bir kayıt: alan adı → değer. Olmayan alan null okunur.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.OrdinalIgnoreCase) { }
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.OrdinalIgnoreCase) { }

    /// <summary>
    /// Reading a missing field returns null instead of throwing KeyNotFoundException.
    /// </summary>
    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    /// <summary>
    /// A missing or null id reads as 0.
    /// </summary>
    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => this[alan] is null or DBNull ? null : Cevir.Metin(this[alan]);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    /// <summary>
    /// Blank text also reads as null rather than 0.
    /// </summary>
    public long? TamVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    /// <summary>
    /// Text counts as true for "1", "true", "True" or any non-zero number such as "2"; other text
    /// such as "yes" is false.
    /// </summary>
    public bool Bool(string alan) => this[alan] switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim() is "1" or "true" or "True" || (Cevir.SayisalMi(s) && Cevir.Ondalik(s) != 0),
        var v => Cevir.SayisalMi(v) && Cevir.Ondalik(v) != 0,
    };
    /// <summary>Eksik, null, boş metin ya da 0 olan sayı boş sayılır.</summary>
    public bool Bos(string alan) => this[alan] switch
    {
        null or DBNull => true,
        string s => string.IsNullOrWhiteSpace(s),
        bool b => !b,
        var v => Cevir.SayisalMi(v) && Cevir.Ondalik(v) == 0,
    };
}

/// <summary>Listele / Say süzgeci: "alan", "alan op" anahtarları ve ham SQL parçaları, hepsi AND ile.</summary>
public class Kosul : Dictionary<string, object?>
{
    internal readonly List<string> Ham = new();
    /// <summary>
    /// This single-argument Add lets a collection initializer mix raw SQL strings with {"alan",
    /// value} pairs.
    /// </summary>
    public void Add(string hamSql) => Ham.Add(hamSql);
}

public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Şema doğrulaması: alan → ileti.</summary>
public class DogrulamaHatasi : Hata
{
    public IReadOnlyDictionary<string, string> Hatalar { get; }
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar)
        : base("Kayıt doğrulanamadı: " + string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
}

public class KaydetSecenek
{
    /// <summary>Arayüze değişiklik bildirilmez.</summary>
    public bool Sessiz { get; set; }
    /// <summary>İşlem kaydı yazılır.</summary>
    public bool Denetim { get; set; } = true;
    /// <summary>
    /// Each access builds a new instance, so changing it never affects other callers; Denetim stays
    /// true.
    /// </summary>
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}
