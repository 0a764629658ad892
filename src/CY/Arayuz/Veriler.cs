using System.Windows;

namespace CY.Arayuz;

/// <summary>Bir seçeneğin değeri ve etiketi.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Tablo sütunu: başlık, sağa yaslı, genişlik (GridLength metni), en az genişlik, satır kaydırma.</summary>
public sealed record TabloSutunu(string Baslik, bool Sag = false, string Genislik = "Auto", double MinGenislik = 0, bool Sarar = false)
{
    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

public enum AlanGenisligi { Tam, Yarim, Ceyrek }

/// <summary>Sayfanın içeriği, alt başlığı ve başlıktaki eylemler.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null) { Icerik = icerik; Baslik = baslik; }
    public UIElement Icerik { get; }
    public string? Baslik { get; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}
