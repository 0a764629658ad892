/*
 * Formats and parses Turkish-style values: dates go out as invariant yyyy-MM-dd text for storage
 * and dd.MM.yyyy for display, money and numbers use tr-TR separators, phone numbers are turned
 * into a spaced local form or digits-only international form, and amounts are spelled out in
 * Turkish words. The date helpers take the current day from Saat. Spelling runs Yaziyla → Sayi →
 * Uclu, splitting the integer part into groups of three digits.
 */
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Türkçe biçimler (tr-TR).</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static CultureInfo Kultur { get; } = CultureInfo.GetCultureInfo("tr-TR");
    static readonly string[] Aylar = { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => Saat.Bugun.ToString("yyyy-MM-01", Inv);
    /// <summary>
    /// The month wraps by modulo: 1 gives Ocak, 12 gives Aralık, 13 wraps to Ocak and 0 to Aralık.
    /// Values below -11 give a negative index and throw.
    /// </summary>
    public static string AyAdi(int ay) => Aylar[(ay - 1 + 12) % 12];
    /// <summary>1 = pazartesi … 7 = pazar.</summary>
    public static int IsoGun(DateTime t) => ((int)t.DayOfWeek + 6) % 7 + 1;

    public static string ParaBicim(decimal tutar) => ParaBicim(tutar, "₺");
    public static string ParaBicim(decimal tutar, string simge) => tutar.ToString("N2", Kultur) + " " + simge;
    public static string SayiKisa(decimal x) => SayiKisa(x, 2);
    /// <summary>
    /// Rounds half away from zero first, then the '#' pattern drops trailing zeros: 1234.50 with
    /// two digits prints "1.234,5", and 3.00 prints "3". A negative digit count rounds to whole
    /// numbers with the "#,0" pattern.
    /// </summary>
    public static string SayiKisa(decimal x, int basamak) =>
        Math.Round(x, Math.Max(0, basamak), MidpointRounding.AwayFromZero).ToString(basamak > 0 ? "#,0." + new string('#', basamak) : "#,0", Kultur);

    /// <summary>
    /// When Cevir.Tarih yields no date, the result is an empty string. The invariant culture keeps
    /// the dots as literal separators.
    /// </summary>
    public static string TarihBicim(object? v) => Cevir.Tarih(v)?.ToString("dd.MM.yyyy", Inv) ?? string.Empty;
    public static string TarihSaatBicim(object? v) => Cevir.Tarih(v)?.ToString("dd.MM.yyyy HH:mm", Inv) ?? string.Empty;
    /// <summary>
    /// Accepts the storage form or a day-first form with or without leading zeros. Null, blank or
    /// any other form gives null, and only the surrounding whitespace is forgiven.
    /// </summary>
    public static DateTime? TarihCoz(string? metin) =>
        DateTime.TryParseExact((metin ?? string.Empty).Trim(), new[] { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy" }, Inv, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>
    /// Keeps only the digits, so spaces, dashes, parentheses and a leading plus are dropped.
    /// </summary>
    static string Rakamlar(string s) => new(s.Where(char.IsDigit).ToArray());
    /// <summary>Türk numarasının görünen biçimi: 0532 123 45 67.</summary>
    public static string TelefonBicim(string? tel)
    {
        // Normalises to 11 digits starting with 0: "+90 532 123 45 67" becomes 905321234567 and
        // then 05321234567, and a bare 5321234567 also gains the 0. It is then split 4-3-2-2. Any
        // other digit count returns the input text unchanged.
        var r = Rakamlar(tel ?? string.Empty);
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = "0" + r[2..];
        if (r.Length == 10) r = "0" + r;
        return r.Length == 11 ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : tel ?? string.Empty;
    }
    /// <summary>Uluslararası biçim, yalnız rakam: 905321234567.</summary>
    public static string TelefonUluslararasi(string? tel)
    {
        var r = Rakamlar(tel ?? string.Empty);
        // This is the reverse of TelefonBicim: 05321234567 gains a 9 and 5321234567 gains 90. Any
        // other length, including an already 12-digit number, comes back as digits only.
        return r.Length == 11 && r[0] == '0' ? "9" + r : r.Length == 10 ? "90" + r : r;
    }
    public static string TrKucuk(string? s) => (s ?? string.Empty).Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    static readonly string[] Basamaklar = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>
    /// Spells 0–999 from the hundreds, tens and units digits. A hundreds digit of 1 gives plain
    /// "yüz", so 150 is "yüz elli" and 305 is "üç yüz beş". Round hundreds leave a trailing space
    /// ("üç yüz "), so callers trim.
    /// </summary>
    static string Uclu(int n)
    {
        var y = n / 100; var o = n / 10 % 10; var b = n % 10;
        return (y == 0 ? "" : (y == 1 ? "" : Birler[y] + " ") + "yüz ") + (o == 0 ? "" : Onlar[o] + " ") + (b == 0 ? "" : Birler[b]);
    }

    /// <summary>
    /// Walks the three-digit groups from least significant, prepends each with its scale word and
    /// skips zero groups. 1250 gives "bin iki yüz elli". 2000001 gives "iki milyon bir".
    /// </summary>
    static string Sayi(long n)
    {
        if (n == 0) return "sıfır";
        var parcalar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var u = (int)(n % 1000);
            if (u == 0) continue;
            // "bir bin" denmez: bin
            var metin = i == 1 && u == 1 ? "" : Uclu(u).Trim();
            parcalar.Insert(0, (metin + " " + Basamaklar[i]).Trim());
        }
        return string.Join(" ", parcalar);
    }

    /// <summary>Tutar yazıyla: "bin iki yüz elli lira elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        // Rounds to kuruş before splitting, so 0.999 becomes "bir lira" rather than 99 kuruş.
        // 1250.5 gives lira 1250 and kuruş 50. A zero kuruş part is left out, and a zero lira part
        // prints "sıfır lira".
        var mutlak = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)Math.Truncate(mutlak);
        var kurus = (int)((mutlak - lira) * 100);
        var sb = new StringBuilder(tutar < 0 ? "eksi " : "");
        sb.Append(Sayi(lira)).Append(" lira");
        if (kurus > 0) sb.Append(' ').Append(Sayi(kurus)).Append(" kuruş");
        return sb.ToString();
    }
}
