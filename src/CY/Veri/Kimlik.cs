/*
 * Tracks the logged-in user and checks write permission per table. Hashes and verifies passwords
 * with PBKDF2-SHA256, stored as one "$"-separated string.
 */
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Oturum açan kullanıcı (null: sistem) ve şifre / PIN özetleri.</summary>
public class Kimlik
{
    const int Tekrar = 100_000;
    readonly Uygulama app;
    internal Kimlik(Uygulama app) => this.app = app;

    public Kayit? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public bool Yonetici => Kullanici?.Bool("yonetici") ?? false;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");

    /// <summary>"yaz": sistem ve yönetici her zaman, diğerleri tablonun yazma rollerindeyse.</summary>
    public bool Izin(string tablo, string islem) =>
        islem != "yaz" || Kullanici is null || Yonetici || (Rol is { } r && app.Sema.Tablo(tablo)?.Yazma.Contains(r) == true);

    /// <summary>E-posta ve şifreyle oturum açar; yanlışsa false.</summary>
    public bool Giris(string eposta, string sifre)
    {
        // The e-mail is matched case-insensitively and only active users can log in; on failure,
        // Kullanici keeps its previous value.
        var k = app.Db.Satir("SELECT * FROM `kullanici` WHERE lower(`eposta`) = lower(?) AND `aktif` = 1", eposta.Trim());
        if (k is null || !SifreDogrula(sifre, k.Metin("sifre_ozeti"))) return false;
        Kullanici = k;
        return true;
    }

    /// <summary>PBKDF2 (SHA-256, rastgele tuz) özeti tek metinde.</summary>
    public static string SifreOzeti(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tekrar, HashAlgorithmName.SHA256, 32);
        // The stored form holds the scheme, the iteration count, the Base64 salt and the Base64
        // hash, so verification can read the count back from the string.
        return $"pbkdf2-sha256${Tekrar}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    public static bool SifreDogrula(string sifre, string ozet)
    {
        var p = (ozet ?? string.Empty).Split('$');
        // Malformed strings or a non-positive count give false instead of throwing; the iteration
        // count and hash length come from the stored string.
        if (p.Length != 4 || p[0] != "pbkdf2-sha256" || !int.TryParse(p[1], out var tekrar) || tekrar <= 0) return false;
        try
        {
            var tuz = Convert.FromBase64String(p[2]);
            var beklenen = Convert.FromBase64String(p[3]);
            var hesap = Rfc2898DeriveBytes.Pbkdf2(sifre ?? string.Empty, tuz, tekrar, HashAlgorithmName.SHA256, beklenen.Length);
            // FixedTimeEquals takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(hesap, beklenen);
        }
        catch (FormatException) { return false; }
    }
}
