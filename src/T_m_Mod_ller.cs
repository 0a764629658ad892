/*
 * Holds plain data shapes with no logic. One class fixes its values at creation but keeps two
 * string lists open for adding. The rest are records compared by value.
 */
using CY.Veri;

namespace BrameLor;

public sealed class HakedisSatiri
{
    /// <summary>
    /// Marked required, so every object initializer must set it. The init-only values below fall
    /// back to 0, 0m or false when left out.
    /// </summary>
    public required Kayit Sakin { get; init; }
    public int Toplam { get; init; }
    public int Bulundugu { get; init; }
    public int Izin { get; init; }
    public int Hastane { get; init; }
    public int YilIci { get; init; }
    public int OdIzin { get; init; }
    public int OdHastane { get; init; }
    public int Odenebilir { get; init; }
    public decimal Gunluk { get; init; }
    public bool TamAy { get; init; }
    public decimal Tutar { get; init; }
    public decimal Aylik { get; init; }
    public int Bolen { get; init; }
    /// <summary>
    /// Each row gets its own list. Callers cannot swap it out but can keep adding to it after
    /// construction.
    /// </summary>
    public List<string> Hatalar { get; } = new();
    public List<string> Uyarilar { get; } = new();
}

public sealed record HakedisParametre(int? Limit = null, int? HastaneLimit = null,
    decimal? Aylik = null, int? Bolen = null);

/// <summary>
/// Record equality compares Kalemler by reference, so two rows holding equal items in separate
/// lists are unequal.
/// </summary>
public sealed record AileTahakkukSatiri(
    Kayit Sakin, int Kalinan, bool Tam, List<Kayit> Kalemler, decimal Toplam);

public sealed record TakipOgesi(
    int Oncelik, string Konu, long? Sakin, string Metin,
    TakipHedefi Hedef, string? WaAdres = null, string? WaEtiket = null);

/// <summary>
/// An omitted Id reads as 0, so it cannot be told apart from an explicit zero.
/// </summary>
public sealed record TakipHedefi(
    string Tur, string Ad, long Id = 0,
    IReadOnlyDictionary<string, object?>? Parametreler = null);

public sealed record DenetimMaddesi(string Madde, int Agirlik, bool Karsilandi, string Ayrinti);
