/*
 * Converts loosely typed field values between text, numbers and dates using the invariant culture,
 * so stored text does not depend on regional settings.
 */
using System.Collections;
using System.Globalization;

namespace CY.Veri;

/// <summary>Değer dönüşümleri.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] TarihBicimleri = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" };

    /// <summary>
    /// Decimals drop trailing zeros (1.50 gives "1.5"), doubles round-trip with "R", booleans
    /// become "1" or "0" and dates use a sortable format.
    /// </summary>
    public static string Metin(object? v) => v switch
    {
        null or DBNull => string.Empty,
        string s => s,
        decimal d => d.ToString("0.############################", Inv),
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        bool b => b ? "1" : "0",
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? string.Empty,
    };

    /// <summary>Yalnızca null, DBNull ve boş metin; 0 bir değerdir.</summary>
    public static bool NullVeyaBos(object? v) => v is null or DBNull || (v is string s && string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// A comma is read as the decimal point, so "1,5" parses as 1.5, while text with both
    /// separators such as "1.234,5" fails.
    /// </summary>
    static bool Coz(string s, out decimal d) =>
        decimal.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out d);

    public static bool SayisalMi(object? v) => v switch
    {
        null or DBNull or bool => false,
        string s => s.Trim().Length > 0 && Coz(s, out _),
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => true,
        _ => false,
    };

    public static decimal Ondalik(object? v)
    {
        // Casting NaN, infinities or out-of-range doubles to decimal throws OverflowException,
        // which yields 0 here.
        try
        {
            return v switch
            {
                null or DBNull => 0m,
                string s => Coz(s, out var d) ? d : 0m,
                bool b => b ? 1m : 0m,
                double x => (decimal)x,
                _ when SayisalMi(v) => Convert.ToDecimal(v, Inv),
                _ => 0m,
            };
        }
        catch (OverflowException) { return 0m; }
    }

    /// <summary>
    /// Integer text is parsed as long first, so large values skip decimal conversion; anything else
    /// truncates toward zero, so "-2.7" gives -2.
    /// </summary>
    public static long Tam(object? v) => v switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) => l,
        _ => (long)Math.Truncate(Ondalik(v)),
    };

    /// <summary>
    /// Only the listed exact formats are accepted; any other text or type gives null.
    /// </summary>
    public static DateTime? Tarih(object? v) => v switch
    {
        DateTime t => t,
        string s when DateTime.TryParseExact(s.Trim(), TarihBicimleri, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };

    /// <summary>Metin olmayan, dizi gibi sayılabilen değer (IN listesi).</summary>
    internal static bool Liste(object? v) => v is IEnumerable and not string;
}
