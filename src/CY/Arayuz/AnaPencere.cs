/*
 * Main application window: a left navigation column built from the registered pages, reports and
 * non-system tables, and a right side with a title bar, action buttons, a scrollable body and a
 * notification overlay. Every view goes through Goster, which stores a producer function, a title
 * and the table the view depends on. Ciz runs that producer and fills the header, actions and
 * body, so refreshing means running it again. Data-change notices arrive in Duyur and trigger a
 * redraw only when the stored table matches. The constructor registers the window with Uygulama,
 * DisaAktar and Gezgin so that other code can notify, open files and navigate.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencere: solda gezinti (pano, sayfalar, raporlar, tablolar, işlem kaydı), sağda başlıklı görünüm ve bildirimler.</summary>
internal sealed class AnaPencere : Window
{
    public Uygulama App { get; }
    readonly ContentControl govde = new();
    readonly TextBlock baslik = new() { FontSize = 22, FontWeight = FontWeights.SemiBold };
    readonly TextBlock altBaslik = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    readonly WrapPanel aksiyonlar = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel bildirimler = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16), MaxWidth = 420 };
    /// <summary>
    /// Producer of the current view; it is re-run on every redraw, so content is rebuilt from
    /// current data.
    /// </summary>
    Func<object?> uret = () => null;
    string baslikMetni = string.Empty;
    /// <summary>Görünümün bağlı olduğu tablo; "*" panoda her değişiklik, null sayfalarda yalnız kendi yenilemesi.</summary>
    string? gorunumTablosu;

    public AnaPencere(Uygulama app, ArayuzSektoru sektor)
    {
        App = app;
        Title = sektor.Marka.Ad + " — " + app.Ayar("firma_adi");
        Width = 1360; Height = 860; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Resource references are used instead of fixed brushes, so the colours follow the theme
        // resources.
        SetResourceReference(BackgroundProperty, "PageBrush");

        var ust = new DockPanel { Margin = new Thickness(24, 18, 24, 10) };
        DockPanel.SetDock(aksiyonlar, Dock.Right); ust.Children.Add(aksiyonlar);
        altBaslik.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        ust.Children.Add(Ui.Dikey(2, baslik, altBaslik));
        var sag = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top); sag.Children.Add(ust);
        sag.Children.Add(new ScrollViewer { Content = new Border { Padding = new Thickness(24, 4, 24, 24), Child = govde }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var kok = new DockPanel();
        var gezinti = Gezinti(sektor);
        DockPanel.SetDock(gezinti, Dock.Left); kok.Children.Add(gezinti);
        var katman = new Grid();
        // Notifications sit in the same grid cell on top of the content, anchored bottom right.
        katman.Children.Add(sag); katman.Children.Add(bildirimler);
        kok.Children.Add(katman);
        Content = kok;

        // Application notices and data changes are routed into this window.
        app.Bildirimci = Bildir;
        app.Degisti = (t, id) => Duyur(t, id);
        DisaAktar.Acici = Ileti.Baglanti;
        Gezgin.Pencere = this;
        // Clears the static reference only if it still points to this window.
        Closed += (_, _) => { if (Gezgin.Pencere == this) Gezgin.Pencere = null; };
        PanoAc();
    }

    FrameworkElement Gezinti(ArayuzSektoru sektor)
    {
        var y = Ui.Dikey(2);
        y.Margin = new Thickness(12);
        var marka = Ui.Yatay(8, Ui.SimgeKarosu(sektor.Marka.Ikon, "ana", 34), Ui.Dikey(0, Ui.Yazi(sektor.Marka.Ad, kalin: true, boyut: 16), Ui.Yazi(App.Ayar("firma_adi"), soluk: true, boyut: 11)));
        marka.Margin = new Thickness(0, 0, 0, 14);
        y.Children.Add(marka);
        void Grup(string ad) { var t = Ui.Yazi(ad.ToUpper(Tr.Kultur), soluk: true, boyut: 11, kalin: true); t.Margin = new Thickness(6, 12, 0, 4); y.Children.Add(t); }
        void Oge(string ad, string? ikon, Action tikla) { var b = Ui.Buton(ad, "hayalet", ikon, tikla); b.HorizontalContentAlignment = HorizontalAlignment.Left; y.Children.Add(b); }
        Oge("Pano", "liste", PanoAc);
        Grup("Sayfalar");
        // The menu title comes from the schema's page titles, falling back to the registration
        // key.
        foreach (var ad in App.Davranis.Sayfalar.Keys) Oge(App.Sema.Sayfalar.GetValueOrDefault(ad, ad), "ileri", () => SayfaAc(ad, null, false));
        Grup("Raporlar");
        foreach (var ad in App.Davranis.Raporlar.Keys) Oge(App.Sema.Raporlar.GetValueOrDefault(ad, ad), "fis", () => SayfaAc(ad, null, true));
        Grup("Kayıtlar");
        foreach (var t in App.Sema.Tablolar.Where(t => !t.Sistem)) Oge(t.Baslik, null, () => ListeAc(t.Ad, null));
        Grup("Yönetim");
        Oge("İşlem kaydı", "kalkan", () => Goster("İşlem kaydı", () => Gorunumler.IslemKaydi(App), "islem_kaydi"));
        // The settings entry appears only for users allowed to write 'ayar'.
        if (App.Kimlik.Izin("ayar", "yaz")) Oge(App.Sema.Tablo("ayar")!.Baslik, "liste", () => ListeAc("ayar", null));
        var kim = App.Kimlik.Kullanici;
        var cikis = Ui.Dikey(4, Ui.Yazi(kim?.Metin("ad_soyad") ?? "Sistem", soluk: true, boyut: 12));
        cikis.Margin = new Thickness(6, 16, 0, 0);
        cikis.Children.Add(Ui.Buton("Çıkış", "ikincil", "cikis", Close));
        y.Children.Add(cikis);
        var kenar = new Border { Width = 250, BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = y, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        kenar.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kenar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kenar;
    }

    /// <summary>Sayfa işlevinin sonucu: SayfaIcerigi, öğe ya da null.</summary>
    internal static UIElement? Oge(object? sonuc) => sonuc switch { SayfaIcerigi s => s.Icerik, UIElement e => e, _ => null };

    void Goster(string ad, Func<object?> uretici, string? tablo)
    {
        uret = uretici; baslikMetni = ad; gorunumTablosu = tablo;
        Ciz();
    }

    void Ciz()
    {
        object? sonuc;
        // A Hata from the producer becomes a warning in the body; other exceptions are not caught
        // here.
        try { sonuc = uret(); }
        catch (Hata h) { sonuc = Ui.Uyari(h.Message, "hata"); }
        aksiyonlar.Children.Clear();
        // Header and actions are reset before each draw so that nothing from the previous view
        // remains.
        baslik.Text = baslikMetni; altBaslik.Text = string.Empty;
        if (sonuc is SayfaIcerigi s)
        {
            baslik.Text = s.Baslik ?? baslikMetni;
            altBaslik.Text = s.AltBaslik ?? string.Empty;
            foreach (var a in s.Aksiyonlar) { if (a is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 0); aksiyonlar.Children.Add(a); }
        }
        // A result that is neither SayfaIcerigi nor an element shows an empty-content message.
        govde.Content = Oge(sonuc) ?? Ui.Bos("Gösterilecek içerik yok.");
    }

    public void Yenile() => Ciz();

    public void Duyur(string tablo, long id)
    {
        // '*' matches every table. The redraw is queued on the dispatcher, so it can be requested
        // off the UI thread and runs after the current work finishes.
        if (gorunumTablosu == "*" || gorunumTablosu == tablo) Dispatcher.BeginInvoke(Ciz);
    }

    /// <summary>
    /// Every card function runs on each redraw, and cards that return nothing are dropped.
    /// </summary>
    public void PanoAc() => Goster("Pano", () => Ui.Izgara(App.Davranis.Kartlar.Values.Select(f => Oge(f(App))).OfType<UIElement>().ToList(), 2, 16, 420), "*");

    public void SayfaAc(string ad, object? parametreler, bool rapor)
    {
        var kayitlar = rapor ? App.Davranis.Raporlar : App.Davranis.Sayfalar;
        // An unknown name shows an error notification and keeps the current view.
        if (!kayitlar.TryGetValue(ad, out var f)) { Bildir("hata", "Sayfa bulunamadı: " + ad); return; }
        // A new context is made for each opening. Its Yenileyici lets the page redraw itself, and
        // it survives redraws because the producer captures it. Because the table is null, Duyur
        // never redraws this view.
        var baglam = new SayfaBaglami(parametreler) { Yenileyici = Ciz };
        Goster((rapor ? App.Sema.Raporlar : App.Sema.Sayfalar).GetValueOrDefault(ad, ad), () => f(App, baglam), null);
    }

    public void ListeAc(string tablo, object? filtre)
    {
        // Unknown tables throw here, before the view changes and outside Ciz's error handling.
        var t = App.Sema.Tablo(tablo) ?? throw new Hata("Bilinmeyen tablo: " + tablo);
        Goster(t.Baslik, () => Gorunumler.Liste(App, t, filtre), tablo);
    }

    public void DetayAc(string tablo, long id)
    {
        var t = App.Sema.Tablo(tablo) ?? throw new Hata("Bilinmeyen tablo: " + tablo);
        // The detail view receives a callback that returns to the table's list.
        Goster(t.Baslik, () => Gorunumler.Detay(App, t, id, () => ListeAc(tablo, null)), tablo);
    }

    /// <summary>Bildirimi köşede birkaç saniye gösterir.</summary>
    void Bildir(string tur, string mesaj)
    {
        var kutu = Ui.Uyari(mesaj, tur);
        kutu.Margin = new Thickness(0, 6, 0, 0);
        if (kutu is Border b) b.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        bildirimler.Children.Add(kutu);
        // Errors stay for 8 seconds and other kinds for 5. Each notification has its own timer,
        // which stops after its first tick.
        var sayac = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == "hata" ? 8 : 5) };
        sayac.Tick += (_, _) => { sayac.Stop(); bildirimler.Children.Remove(kutu); };
        sayac.Start();
    }

    /// <summary>Pencerenin görüntüsünü PNG olarak kaydeder (--ekran).</summary>
    public void Resim(string yol)
    {
        // Waiting for the dispatcher at idle priority lets queued layout, render and redraw work
        // finish before the capture.
        Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        UpdateLayout();
        var icerik = (FrameworkElement)Content;
        // Captures the content at 96 DPI, at least 1 by 1 pixel.
        var resim = new RenderTargetBitmap((int)Math.Max(1, icerik.ActualWidth), (int)Math.Max(1, icerik.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        resim.Render(icerik);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var akis = File.Create(yol);
        kodlayici.Save(akis);
    }
}
