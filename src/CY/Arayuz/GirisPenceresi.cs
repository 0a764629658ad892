/*
 * Login dialog with a brand panel on the left and, on the right, either a first-run setup form or
 * the sign-in form. Which one appears depends on whether the user table is empty when the window
 * is built. Both paths end by signing in through app.Kimlik and set DialogResult to true on
 * success, while failures write into the shared hata label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Giriş ekranı: marka paneli; ilk çalıştırmada kurum ve yönetici formu (demo verisiyle başlama dahil), sonra e-posta ve şifreyle giriş.</summary>
internal sealed class GirisPenceresi : Window
{
    readonly Uygulama app;
    readonly ArayuzSektoru sektor;
    readonly TextBlock hata = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public GirisPenceresi(Uygulama app, ArayuzSektoru sektor)
    {
        this.app = app; this.sektor = sektor;
        var m = sektor.Marka;
        Title = m.Ad; Width = 980; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.CanMinimize;
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");

        var maddeler = Ui.Dikey(14);
        foreach (var satir in m.GirisMaddeleri)
        {
            // Each brand line has the form icon|text; without a '|', the whole line is text and a
            // default icon is used.
            var p = satir.Split('|', 2);
            var metin = new TextBlock { Text = p.Length > 1 ? p[1] : p[0], Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 340 };
            maddeler.Children.Add(Ui.Yatay(12, Ui.SimgeKarosu(p.Length > 1 ? p[0] : "tik", "ana", 34), metin));
        }
        var sol = Ui.Dikey(18,
            Ui.Yatay(10, Ui.SimgeKarosu(m.Ikon, "ana", 44), new TextBlock { Text = m.Ad, FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }),
            new TextBlock { Text = m.Slogan, FontSize = 15, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
            maddeler,
            new TextBlock { Text = m.Sektor + " · " + m.Surum, FontSize = 11, Foreground = Brushes.White, Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        var solKenar = new Border { Width = 430, Background = Tema.Renk("ana"), Padding = new Thickness(36), Child = sol };

        // No users yet means first run, so the setup form is shown.
        var ilk = app.Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") == 0;
        var sag = new Border { Padding = new Thickness(40), Child = ilk ? IlkKurulum() : Giris() };
        var kok = new DockPanel();
        DockPanel.SetDock(solKenar, Dock.Left);
        kok.Children.Add(solKenar); kok.Children.Add(sag);
        Content = kok;
    }

    Yigin Ust(string baslik) => Ui.Dikey(12,
        Ui.Yazi(sektor.SektorSatiri, soluk: true, boyut: 12),
        Ui.Yazi(baslik, boyut: 22, kalin: true, k: true),
        Ui.Yazi(sektor.GirisBasligi, soluk: true, k: true));

    UIElement Giris()
    {
        var eposta = Ui.Metin("E-posta");
        var sifre = Ui.Sifre("Şifre");
        void Dene()
        {
            // A missing e-mail is sent as an empty string.
            if (app.Kimlik.Giris(eposta.Deger ?? string.Empty, sifre.Deger)) DialogResult = true;
            else hata.Text = "E-posta ya da şifre hatalı.";
        }
        // Pressing Enter in the password box also submits.
        sifre.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) Dene(); };
        var y = Ust("Giriş");
        y.Children.Add(eposta); y.Children.Add(sifre);
        y.Children.Add(Ui.Buton("Giriş yap", "ana", "giris", Dene));
        y.Children.Add(hata);
        return y;
    }

    UIElement IlkKurulum()
    {
        var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
        var ad = Ui.Metin("Yönetici adı soyadı");
        var eposta = Ui.Metin("Yönetici e-postası");
        var sifre = Ui.Sifre("Şifre (en az 6 karakter)");
        void Kur(bool demo)
        {
            // The demo button uses the sector's demo organisation name and ignores the typed one.
            var firmaAdi = demo ? sektor.DemoFirmaAdi : firma.Deger;
            // All fields are required and the password needs at least 6 characters; a 5-character
            // password stops here with the message.
            if (string.IsNullOrWhiteSpace(firmaAdi) || ad.Deger is null || eposta.Deger is null || sifre.Deger.Length < 6)
            { hata.Text = "Kurum adı, yönetici adı, e-posta ve en az 6 karakterlik şifre gerekli."; return; }
            try
            {
                // The steps run in order: organisation name, optional demo data, administrator,
                // then sign-in. A Hata from any step skips the rest and shows its message.
                app.AyarYaz("firma_adi", firmaAdi);
                if (demo) Baslat.DemoYukle(app);
                app.YoneticiOlustur(ad.Deger, eposta.Deger, sifre.Deger);
                if (app.Kimlik.Giris(eposta.Deger, sifre.Deger)) DialogResult = true;
            }
            catch (Hata h) { hata.Text = h.Message; }
        }
        var y = Ust("İlk kurulum");
        foreach (var o in new UIElement[] { firma, ad, eposta, sifre }) y.Children.Add(o);
        y.Children.Add(Ui.Yatay(8, Ui.Buton("Başlat", "ana", "ileri", () => Kur(false)), Ui.Buton("Demo verisiyle başla", "ikincil", "liste", () => Kur(true))));
        y.Children.Add(hata);
        return y;
    }
}
