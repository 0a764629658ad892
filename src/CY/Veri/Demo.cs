/*
 * Generates random sample values from one shared Random instance: numbers, picks, Turkish ID
 * numbers, phone numbers, e-mail addresses and street addresses.
 */
namespace CY.Veri;

/// <summary>Örnek veri üretimi.</summary>
public static class Demo
{
    static readonly Random R = new();
    static readonly string[] Mahalleler = { "Cumhuriyet", "Atatürk", "Yenimahalle", "Bahçelievler", "Fatih", "Kazım Karabekir", "İstiklal", "Gazi" };
    static readonly string[] Sokaklar = { "Lale", "Gül", "Menekşe", "Çınar", "Akasya", "Ihlamur", "Papatya", "Zambak" };
    static readonly string[] Alanlar = { "gmail.com", "hotmail.com", "outlook.com", "yandex.com" };

    /// <summary>
    /// NextInt64 excludes its upper bound, so max + 1 makes max reachable: Sayi(1, 120) returns 1
    /// to 120.
    /// </summary>
    public static long Sayi(long min, long max) => R.NextInt64(min, max + 1);
    public static T Sec<T>(params T[] secenekler) => secenekler[R.Next(secenekler.Length)];
    public static T Sec<T>(List<T> secenekler) => secenekler[R.Next(secenekler.Count)];
    public static bool Olasilik(int yuzde) => R.Next(100) < yuzde;
    public static decimal Ondalik(decimal min, decimal max, int basamak) =>
        Math.Round(min + (decimal)R.NextDouble() * (max - min), basamak, MidpointRounding.AwayFromZero);

    /// <summary>Geçerli bir TC kimlik numarası.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = R.Next(1, 10);
        for (var i = 1; i < 9; i++) d[i] = R.Next(10);
        // The tenth digit is seven times the sum of digits 1, 3, 5, 7 and 9 minus the sum of
        // digits 2, 4, 6 and 8, mod 10; the +10 and second % 10 keep a negative difference in 0–9.
        // The last digit is the sum of the first ten mod 10.
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    public static string Telefon() => "05" + Sec("32", "33", "35", "42", "44", "05", "55", "38") + Sayi(1000000, 9999999);

    public static string Eposta(string ad)
    {
        // Lower-cases with Turkish rules, maps Turkish letters to ASCII and spaces to dots, then
        // drops every other character.
        var yerel = new string(Tr.TrKucuk(ad).Select(c => c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', ' ' => '.', _ => c })
            .Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.').ToArray());
        return yerel + "@" + Sec(Alanlar);
    }

    public static string Adres(string il) =>
        $"{Sec(Mahalleler)} Mah. {Sec(Sokaklar)} Sk. No: {Sayi(1, 120)} D: {Sayi(1, 20)}, {il}";
}
