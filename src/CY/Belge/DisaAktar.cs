using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

/// <summary>PDF ve CSV dışa aktarımı; dosyalar dışa aktarım klasörüne yazılır ve yolu arayüze verilir.</summary>
public static class DisaAktar
{
    /// <summary>Dışa aktarım klasörü (varsayılan Belgeler/BrameLor; testler değiştirebilir).</summary>
    public static string Klasor { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrameLor");
    /// <summary>Arayüzün bağladığı "dosyayı aç" kancası.</summary>
    public static Action<string>? Acici { get; set; }

    static string Yol(string dosyaAdi, string uzanti)
    {
        Directory.CreateDirectory(Klasor);
        var ad = string.Concat(dosyaAdi.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(Klasor, ad + uzanti);
    }

    /// <summary>Belgeyi PDF'e basar ve yolunu döner.</summary>
    public static string Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
    {
        var yol = Yol(dosyaAdi, ".pdf");
        PdfBasici.Yaz(belge, yol);
        Acici?.Invoke(yol);
        return yol;
    }

    static string Hucre(object? v)
    {
        var s = Cevir.Metin(v);
        return s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>UTF-8, ";" ayraçlı CSV: başlık satırı ve her satır için bir satır.</summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var yol = Yol(dosyaAdi, ".csv");
        var sb = new StringBuilder();
        sb.Append(string.Join(";", sutunlar.Select(Hucre))).Append("\r\n");
        foreach (var s in satirlar) sb.Append(string.Join(";", s.Select(Hucre))).Append("\r\n");
        File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        app.Bildir("basari", baslik + " dışa aktarıldı: " + yol);
        Acici?.Invoke(yol);
        return yol;
    }
}
