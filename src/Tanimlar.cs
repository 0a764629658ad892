namespace BrameLor;

/// <summary>Bir ölçeğin tanımı: adı, en yüksek puanı ve seçenekli maddeleri.</summary>
public sealed record OlcekTanimi(
    string Ad, int EnCok,
    IReadOnlyList<(string ilkÖğe, string Etiket, IReadOnlyList<(string Deger, string Metin)> Secenekler)> Maddeler);

/// <summary>Ölçek değerlendirmesinden çıkan ölçülü hüküm.</summary>
public sealed record OlcekSonucu(string Risk, string Metin, string? BakimDuzeyi = null);

/// <summary>O an tablette oturum açan personel.</summary>
public sealed class TabletOturumu
{
    /// <summary>
    /// Identifies the signed-in staff member; PinKilidi keys use the same kind of staff id, one
    /// entry per person.
    /// </summary>
    public long PersonelId { get; set; }
    /// <summary>
    /// When the session was recorded; each lockout entry keeps its own lock end time apart from
    /// this one.
    /// </summary>
    public DateTime Zaman { get; set; }
    /// <summary>Kaba kuvvet savunması: personel → (art arda yanlış sayısı, kilidin bitişi).</summary>
    public Dictionary<long, (int Hatali, DateTime Kilit)> PinKilidi { get; } = new();
}
