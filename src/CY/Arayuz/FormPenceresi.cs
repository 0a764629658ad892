/*
 * Modal dialog that edits one record of a table, optionally together with its line items. The
 * constructor loads the existing record or builds defaults, applies caller-supplied values on top,
 * and creates one input per stored field through Girdi, which returns the element plus a function
 * that reads its current value. Those readers and the per-field error labels are kept in girdiler,
 * while line-item rows are kept in both kalemSatirlari and kalemYigini. Kaydet reads everything
 * and hands it to app.Kaydet, then either stores the returned id and closes with a true result, or
 * places validation messages under the matching fields.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt formu: alan türüne göre bir girdi, varsayılanlar ve ön değerler, tahakkuk kalemleri; app.Kaydet ile kaydeder, hataları alanın altında gösterir.</summary>
internal sealed class FormPenceresi : Window
{
    readonly Uygulama app;
    readonly TabloTanimi t;
    readonly long? id;
    /// <summary>
    /// Maps a field name to its value reader and the error label shown under that field.
    /// </summary>
    readonly Dictionary<string, (Func<object?> Oku, TextBlock Hata)> girdiler = new();
    readonly TextBlock genelHata = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly List<(Kayit Kalem, SecimAlani Hizmet, MetinAlani Aciklama, SayiAlani Miktar, SayiAlani Fiyat)> kalemSatirlari = new();
    readonly Yigin kalemYigini = Ui.Dikey(6);
    /// <summary>
    /// Id returned by app.Kaydet; Goster hands it out only when the dialog ended with a true
    /// result.
    /// </summary>
    long? sonuc;

    public static long? Goster(Uygulama app, string tablo, long? id, object? onDegerler)
    {
        var f = new FormPenceresi(app, tablo, id, onDegerler) { Owner = Application.Current?.MainWindow };
        // Cancelling or closing returns null; only a successful save sets DialogResult to true.
        return f.ShowDialog() == true ? f.sonuc : null;
    }

    FormPenceresi(Uygulama app, string tablo, long? id, object? onDegerler)
    {
        this.app = app; this.id = id;
        t = app.Sema.Tablo(tablo) ?? throw new Hata("Bilinmeyen tablo: " + tablo);
        // Only a positive id loads an existing record; null or 0 opens a new one.
        var eski = id is > 0 ? app.Bul(tablo, id.Value) : null;
        var degerler = eski ?? new Kayit();
        // New records start from each stored field's default. Caller values then override both
        // defaults and loaded values.
        if (eski is null) foreach (var a in t.Saklananlar) degerler[a.Ad] = app.Varsayilan(t, a);
        foreach (var (ad, deger) in SayfaBaglami.Ozellikler(onDegerler)) degerler[ad] = deger;

        Title = t.Baslik + (eski is null ? " — yeni kayıt" : " — " + app.GorunumAdi(tablo, id!.Value));
        Width = 900; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PageBrush");
        genelHata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");

        var alanlar = new List<UIElement>();
        // Automatic and total fields get no input, so they are not read back on save.
        foreach (var a in t.Saklananlar.Where(a => a.Otomatik is null && !a.Toplam))
        {
            var (oge, oku) = Girdi(a, degerler[a.Ad]);
            var hata = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Visibility = Visibility.Collapsed };
            hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            girdiler[a.Ad] = (oku, hata);
            alanlar.Add(Ui.Dikey(2, oge, hata));
        }
        var govde = Ui.Dikey(16, Ui.Kart(Ui.Izgara(alanlar, 2, 14, 260)));
        if (t.Kalem is { } kt && app.Sema.Tablo(kt.Tablo) is { } kalemT)
        {
            // Existing line items are those whose key field equals this record's id; new records
            // start with none.
            foreach (var k in eski is null ? [] : app.Listele(kt.Tablo, new Kosul { [kt.Anahtar] = eski.Id })) KalemEkle(kalemT, k);
            govde.Children.Add(Ui.Kart(kalemYigini, kalemT.Baslik, Ui.Buton("Kalem ekle", "ikincil", null, () => KalemEkle(kalemT, new Kayit()))));
        }
        govde.Children.Add(genelHata);

        var dugmeler = Ui.Yatay(8, Ui.Buton("Vazgeç", "ikincil", null, Close), Ui.Buton("Kaydet", "ana", "kaydet", Kaydet));
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right; dugmeler.Margin = new Thickness(16, 8, 16, 16);
        var kok = new DockPanel();
        DockPanel.SetDock(dugmeler, Dock.Bottom); kok.Children.Add(dugmeler);
        kok.Children.Add(new ScrollViewer { Content = new Border { Padding = new Thickness(16), Child = govde }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = kok;
    }

    /// <summary>Alanın türüne göre girdi ve değer okuyucu.</summary>
    (UIElement, Func<object?>) Girdi(AlanTanimi a, object? v)
    {
        var metin = Cevir.Metin(v);
        switch (a.Tur)
        {
            case "secim":
                var s = Ui.Secim(a.Etiket, a.Secenekler.Select(o => new SecimOgesi(o.Deger, o.Etiket)), metin.Length > 0 ? metin : null, "Seçiniz…");
                return (s, () => s.SeciliDeger);
            case "ref":
                var hedef = app.Sema.Tablo(a.Ref!);
                // At most 500 target rows are offered, ordered by the target's display column when
                // it has one. Each option's value is the id as invariant text, and its label is
                // the display column or the id.
                var secenekler = hedef is null ? [] : app.Listele(hedef.Ad, new Kosul(), hedef.Gorunum is { } g ? $"`{g}` ASC" : null, 500)
                    .Select(k => new SecimOgesi(k.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), hedef.Gorunum is { } gg ? k.Metin(gg) : k.Id.ToString(Tr.Kultur)));
                var r = Ui.Secim(a.Etiket, secenekler, Cevir.Tam(v) is var rid and > 0 ? rid.ToString(System.Globalization.CultureInfo.InvariantCulture) : null, "Seçiniz…");
                // Reads the chosen id back as an integer; the empty entry gives null.
                return (r, () => r.SeciliDeger is { } d ? Cevir.Tam(d) : null);
            case "coklu":
                var secili = metin.Split(',').Select(p => p.Trim()).ToHashSet();
                var kutular = a.Secenekler.Select(o => new CheckBox { Content = o.Etiket, Tag = o.Deger, IsChecked = secili.Contains(o.Deger), Margin = new Thickness(0, 0, 12, 4) }).ToList();
                var sarici = new WrapPanel();
                kutular.ForEach(k => sarici.Children.Add(k));
                // Values are stored comma-joined; with no box ticked, the result is null rather
                // than an empty string.
                return (Ui.Dikey(3, Ui.Yazi(a.Etiket, soluk: true, boyut: 12), sarici), () => string.Join(",", kutular.Where(k => k.IsChecked == true).Select(k => (string)k.Tag)) is { Length: > 0 } j ? j : null);
            case "bayrak":
                var c = new CheckBox { Content = a.Etiket, IsChecked = Cevir.Tam(v) != 0, Margin = new Thickness(0, 18, 0, 0) };
                // The flag is stored as 1 or 0, never null.
                return (c, () => c.IsChecked == true ? 1L : 0L);
            case "tarih":
                var tr = Ui.Tarih(a.Etiket, Cevir.Tarih(v));
                // Dates go back as yyyy-MM-dd text in invariant culture.
                return (tr, () => tr.Deger?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            case "tam" or "ondalik":
                var n = Ui.Sayi(a.Etiket, Cevir.NullVeyaBos(v) ? null : Cevir.Ondalik(v), a.Tur == "tam" ? 0 : 2);
                n.SabitBasamak = false;
                // A valid number is returned as a decimal. Other non-empty text is passed through
                // raw so that validation in app.Kaydet can reject it, and empty input gives null.
                return (n, () => n.Deger is { } d ? d : n.Kutu.Text.Trim() is { Length: > 0 } ham ? ham : null);
            case "dosya":
                var m = Ui.Metin(a.Etiket, metin, "dosyalar klasöründeki ad");
                var sec = Ui.Buton("Seç…", "ikincil", null, () => DosyaSec(m));
                return (Ui.Form((m, AlanGenisligi.Tam), (sec, AlanGenisligi.Ceyrek)), () => m.Deger);
            case "zaman":
                var z = Ui.Metin(a.Etiket, Cevir.Tarih(v)?.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), "yyyy-AA-gg SS:dd");
                return (z, () => z.Deger);
            default:
                // Fields whose names contain aciklama or not get a multi-line box.
                var u = a.Ad.Contains("aciklama") || a.Ad.Contains("not") ? Ui.UzunMetin(a.Etiket, metin) : Ui.Metin(a.Etiket, metin);
                return (u, () => u.Deger);
        }
    }

    void DosyaSec(MetinAlani alan)
    {
        var d = new Microsoft.Win32.OpenFileDialog();
        if (d.ShowDialog(this) != true) return;
        Directory.CreateDirectory(app.DosyaKlasoru);
        // An eight-character random prefix keeps files with the same name apart; only this stored
        // name goes into the field.
        var ad = Guid.NewGuid().ToString("N")[..8] + "-" + Path.GetFileName(d.FileName);
        File.Copy(d.FileName, Path.Combine(app.DosyaKlasoru, ad));
        alan.Kutu.Text = ad;
    }

    void KalemEkle(TabloTanimi kalemT, Kayit k)
    {
        var hizmet = Ui.Secim("Hizmet", (kalemT.Alan("hizmet")?.Secenekler ?? []).Select(o => new SecimOgesi(o.Deger, o.Etiket)), k.MetinVeyaNull("hizmet"), "Seçiniz…");
        var aciklama = Ui.Metin("Açıklama", k.Metin("aciklama"));
        // Quantity defaults to 1 when the item has none.
        var miktar = Ui.Sayi("Miktar", k.Bos("miktar") ? 1 : k.Ondalik("miktar"));
        var fiyat = Ui.Sayi("Birim fiyat", k.Ondalik("birim_fiyat"), 2, "₺");
        var satir = (k, hizmet, aciklama, miktar, fiyat);
        Yigin? kap = null;
        // The remove button captures this row's tuple and its container; kap is assigned below,
        // before any click can happen.
        var sil = Ui.Buton("Çıkar", "hayalet", null, () => { kalemSatirlari.Remove(satir); kalemYigini.Children.Remove(kap); });
        kap = Ui.Dikey(0, Ui.Form((hizmet, AlanGenisligi.Yarim), (aciklama, AlanGenisligi.Yarim), (miktar, AlanGenisligi.Ceyrek), (fiyat, AlanGenisligi.Ceyrek), (sil, AlanGenisligi.Ceyrek)));
        kalemSatirlari.Add(satir);
        kalemYigini.Children.Add(kap);
    }

    void Kaydet()
    {
        // Clears the errors from a previous attempt.
        foreach (var (_, h) in girdiler.Values) { h.Text = string.Empty; h.Visibility = Visibility.Collapsed; }
        genelHata.Text = string.Empty;
        var k = new Kayit();
        foreach (var (ad, (oku, _)) in girdiler) k[ad] = oku();
        List<Kayit>? kalemler = null;
        // Each row starts as a copy of its original item and takes the edited values. An
        // unreadable quantity or price becomes 0, and an item without sakin_id inherits the main
        // record's.
        if (t.Kalem is not null)
            kalemler = kalemSatirlari.Select(s => new Kayit(s.Kalem)
            {
                ["hizmet"] = s.Hizmet.SeciliDeger, ["aciklama"] = s.Aciklama.Deger, ["miktar"] = s.Miktar.Deger ?? 0m,
                ["birim_fiyat"] = s.Fiyat.Deger ?? 0m, ["sakin_id"] = s.Kalem.Bos("sakin_id") ? k["sakin_id"] : s.Kalem["sakin_id"],
            }).ToList();
        try
        {
            // If this throws, the dialog stays open for correction.
            sonuc = app.Kaydet(t.Ad, k, id, kalemler);
            DialogResult = true;
        }
        catch (DogrulamaHatasi d)
        {
            // Messages go under the inputs with the same field name; the exception's own message
            // goes to the general label.
            foreach (var (alan, mesaj) in d.Hatalar)
                if (girdiler.TryGetValue(alan, out var g)) { g.Hata.Text = mesaj; g.Hata.Visibility = Visibility.Visible; }
            genelHata.Text = d.Message;
        }
        catch (Hata h) { genelHata.Text = h.Message; }
    }
}
