/*
 * Builds page elements from plain values: stacks, grids, cards, notices, buttons, links, badges,
 * text, forms, tables and field controls. Colours arrive in two ways. Some are brushes taken from
 * Tema by colour name; others are resource references to CardBrush, LineBrush, MutedBrush and
 * CardAltBrush, which Tema.Uygula must already have put into application resources. Larger
 * builders reuse smaller ones, for example Istatistik puts SimgeKarosu inside a Kart. Tablo draws
 * a header row, data rows and an optional footer into one grid. Click handlers are passed as plain
 * Actions and wired to Click or mouse-up events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfaların kullandığı görünüm yapı taşları.</summary>
public static class Ui
{
    /// <summary>
    /// Uses the glyph font; an unknown icon name gives an empty, invisible text.
    /// </summary>
    static TextBlock SimgeYazi(string? ikon, double boyut, Brush renk) =>
        new() { Text = Tema.Simge(ikon), FontFamily = Tema.SimgeYazitipi, FontSize = boyut, Foreground = renk, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Children are added in array order, and Bosluk leaves the spacing to the Yigin panel.
    /// </summary>
    static Yigin Yigin(Orientation yon, double bosluk, UIElement[] ogeler)
    {
        var y = new Yigin { Orientation = yon, Bosluk = bosluk };
        foreach (var o in ogeler) y.Children.Add(o);
        return y;
    }
    /// <summary>
    /// params allows no items, so callers such as Buton start with an empty stack and add children
    /// later.
    /// </summary>
    public static Yigin Dikey(double bosluk, params UIElement[] ogeler) => Yigin(Orientation.Vertical, bosluk, ogeler);
    public static Yigin Yatay(double bosluk, params UIElement[] ogeler) => Yigin(Orientation.Horizontal, bosluk, ogeler);

    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 12, double minGenislik = 0)
    {
        var p = new IzgaraPanel { Sutun = sutun, Bosluk = bosluk, MinGenislik = minGenislik };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>
    /// UniformGrid makes all cells equal. The right and bottom padding of 10 on each item spaces
    /// them, so the last column and row carry that padding too.
    /// </summary>
    public static FrameworkElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun)
    {
        var g = new UniformGrid { Columns = sutun };
        foreach (var o in ogeler) g.Children.Add(new Border { Padding = new Thickness(0, 0, 10, 10), Child = o });
        return g;
    }

    /// <summary>
    /// The header row appears only when there is a title or an action. The content is added last so
    /// LastChildFill gives it the remaining space.
    /// </summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null, string? p4 = null, Thickness? padding = null)
    {
        var d = new DockPanel { LastChildFill = true };
        if (baslik is not null || aksiyon is not null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // The action is added before the title because DockPanel docks in child order; the
            // title, as the last child, fills the width left over.
            if (aksiyon is not null) { DockPanel.SetDock(aksiyon, Dock.Right); ust.Children.Add(aksiyon); }
            ust.Children.Add(new TextBlock { Text = baslik ?? string.Empty, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(ust, Dock.Top);
            d.Children.Add(ust);
        }
        d.Children.Add(icerik);
        var b = new Border { Child = d, Padding = padding ?? new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        // Resource references follow later changes to these resources instead of copying a brush
        // now.
        b.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return b;
    }

    public static FrameworkElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    public static FrameworkElement Uyari(string metin, string tur = "uyari")
    {
        // Example: "hata" maps to "kirmizi", "bilgi" to "mavi", "basari" to "yesil", and anything
        // else to "sari". Only "bilgi" gets the "bilgi" icon; every other type shows "uyari".
        var renk = tur switch { "hata" => "kirmizi", "bilgi" => "mavi", "basari" => "yesil", _ => "sari" };
        return new Border
        {
            Background = Tema.AcikRenk(renk), BorderBrush = Tema.Renk(renk), BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(4),
            Child = Yatay(8, SimgeYazi(tur == "bilgi" ? "bilgi" : "uyari", 14, Tema.Renk(renk)), new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, Foreground = Tema.Renk(renk), MaxWidth = 900 }),
        };
    }

    public static FrameworkElement Ipucu(string metin) => Yazi(metin, soluk: true, boyut: 12, k: true);

    public static FrameworkElement Bos(string mesaj, string? ikon = null)
    {
        // The icon defaults to "bilgi". The foreach below centres each child, because centring the
        // stack alone would leave the shorter child left-aligned inside it.
        var y = Dikey(8, SimgeYazi(ikon ?? "bilgi", 28, Brushes.Gray), Yazi(mesaj, soluk: true, k: true));
        y.HorizontalAlignment = HorizontalAlignment.Center; y.Margin = new Thickness(16);
        foreach (FrameworkElement c in y.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
        return y;
    }

    public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null)
    {
        // The value text is larger and bold, and the optional alt line is appended beneath it.
        var metin = Dikey(2, Yazi(baslik, soluk: true, boyut: 12), Yazi(deger, boyut: 18, kalin: true, k: true));
        if (alt is not null) metin.Children.Add(Yazi(alt, soluk: true, boyut: 11, k: true));
        var d = new DockPanel();
        var simge = SimgeKarosu(ikon, renk, 40);
        simge.Margin = new Thickness(0, 0, 12, 0); simge.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(simge, Dock.Left);
        d.Children.Add(simge); d.Children.Add(metin);
        return Kart(d, padding: new Thickness(12));
    }

    public static Button Buton(string metin, string stil, string? ikon, Action tikla, string? ipucu = null)
    {
        // The icon uses the same text brush as the label so both match the style.
        var (zemin, yazi, kenar) = Tema.Dugme(stil);
        var icerik = Yatay(6);
        if (ikon is not null) icerik.Children.Add(SimgeYazi(ikon, 13, yazi));
        icerik.Children.Add(new TextBlock { Text = metin, Foreground = yazi, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = icerik, Background = zemin, BorderBrush = kenar, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand };
        if (ipucu is not null) b.ToolTip = ipucu;
        // The handler drops sender and event args; tikla takes none.
        b.Click += (_, _) => tikla();
        return b;
    }

    public static FrameworkElement Baglanti(string metin, Action tikla)
    {
        // A Hyperlink is an inline element, so it is hosted in a TextBlock to become a standalone
        // element.
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// An empty colour name gives DimGray text and, through Tema.AcikRenk, the neutral light
    /// background.
    /// </summary>
    public static Border Rozet(string metin, string renk, bool p3 = false) => new()
    {
        Background = Tema.AcikRenk(renk), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, FontSize = 11.5, Foreground = string.IsNullOrEmpty(renk) ? Brushes.DimGray : Tema.Renk(renk) },
    };

    /// <summary>
    /// The colour name is always empty, so choice badges are always neutral.
    /// </summary>
    public static FrameworkElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger) => Rozet(app.Goster(tablo, alan, deger), string.Empty);

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool k = false, bool italik = false)
    {
        var t = new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = k ? TextWrapping.Wrap : TextWrapping.NoWrap, FontStyle = italik ? FontStyles.Italic : FontStyles.Normal,
        };
        // Muted text binds MutedBrush; other text inherits its foreground from the parent.
        if (soluk) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, kalin: true);

    /// <summary>Parçalar: düz metin ya da (metin, kalın) ikilisi.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // A (string, bool) tuple becomes a run that is SemiBold when the flag is true; any other
        // part goes through Cevir.Metin. For example, ZenginYazi("Toplam: ", ("120", true)) gives
        // plain text followed by bold text.
        foreach (var p in parcalar)
            t.Inlines.Add(p is ValueTuple<string, bool> (var m, var kalin) ? new Run(m) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal } : new Run(Cevir.Metin(p)));
        return t;
    }

    public static FrameworkElement IkiSatir(string ust, string alt) => Dikey(1, Yazi(ust), Yazi(alt, soluk: true, boyut: 11.5));

    public static FrameworkElement ListeOgesi(string baslik, string metin, string renk, UIElement? sag = null, Action? tikla = null)
    {
        // The right-hand element is docked first so the text block fills the rest. The 3-pixel
        // left border carries the colour.
        var d = new DockPanel();
        if (sag is not null) { DockPanel.SetDock(sag, Dock.Right); d.Children.Add(sag); }
        d.Children.Add(Dikey(2, Yazi(baslik, kalin: true, k: true), Yazi(metin, soluk: true, boyut: 12, k: true)));
        var b = new Border { Child = d, BorderBrush = Tema.Renk(renk), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 6, 6, 6), Margin = new Thickness(0, 0, 0, 6) };
        b.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        // Clickable only when tikla is given, on left mouse button release.
        if (tikla is not null) { b.Cursor = Cursors.Hand; b.MouseLeftButtonUp += (_, _) => tikla(); }
        return b;
    }

    /// <summary>
    /// The ratio is clamped to 0–1, so 1.4 shows a full bar and -0.2 an empty one.
    /// </summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string renk) =>
        new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Clamp(oran, 0, 1), Height = 8, Foreground = Tema.Renk(renk), Background = Tema.AcikRenk(renk), BorderThickness = new Thickness(0) };

    /// <summary>
    /// Labels sit in an auto-width column and values in a star column that wraps, with one grid row
    /// per pair.
    /// </summary>
    public static FrameworkElement TanimListesi(params (string Etiket, string Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(satirlar[i].Etiket, soluk: true); e.Margin = new Thickness(0, 2, 16, 2);
            var d = Yazi(satirlar[i].Deger, k: true); d.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(e, i); Grid.SetRow(d, i); Grid.SetColumn(d, 1);
            g.Children.Add(e); g.Children.Add(d);
        }
        return g;
    }

    public static FrameworkElement SimgeKarosu(string ikon, string renk, double boyut)
    {
        // The glyph is half the tile size and the corner radius a quarter; for example, boyut 40
        // gives font 20 and radius 10.
        var s = SimgeYazi(ikon, boyut * 0.5, Tema.Renk(renk));
        s.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border { Width = boyut, Height = boyut, CornerRadius = new CornerRadius(boyut / 4), Background = Tema.AcikRenk(renk), Child = s };
    }

    public static FrameworkElement Avatar(string ad, double boyut, string renk)
    {
        // Takes the first letter of up to two space-separated words, uppercased with Tr.Kultur.
        // For example, "ab cd ef" gives "AC"; a null or blank name gives empty text.
        var basHarfler = string.Concat((ad ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpper(p[0], Tr.Kultur)));
        return new Border
        {
            Width = boyut, Height = boyut, CornerRadius = new CornerRadius(boyut / 2), Background = Tema.AcikRenk(renk),
            Child = new TextBlock { Text = basHarfler, FontSize = boyut * 0.38, FontWeight = FontWeights.SemiBold, Foreground = Tema.Renk(renk), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
    }

    /// <summary>
    /// The selected option gets the "ana" style, and the others get "ikincil", which falls to
    /// Tema.Dugme's default style.
    /// </summary>
    public static FrameworkElement Segment(params (string Etiket, bool Secili, Action Tikla)[] secenekler) =>
        Yatay(4, secenekler.Select(s => (UIElement)Buton(s.Etiket, s.Secili ? "ana" : "ikincil", null, s.Tikla)).ToArray());

    /// <summary>Tek satır alanlar; genişlikler oransal (tam 4, yarım 2, çeyrek 1).</summary>
    public static FrameworkElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        // All fields share one grid row, and each takes its own star column.
        var g = new Grid();
        for (var i = 0; i < alanlar.Length; i++)
        {
            // Example: Tam, Yarim and another width give ratios 4:2:1, so the widths are 4/7, 2/7
            // and 1/7 of the row.
            var oran = alanlar[i].Genislik switch { AlanGenisligi.Tam => 4, AlanGenisligi.Yarim => 2, _ => 1 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
            var alan = alanlar[i].Alan;
            // A 10-pixel gap follows every field but the last. Bottom alignment lines fields of
            // different heights up on their bottom edges.
            if (alan is FrameworkElement fe) { fe.Margin = new Thickness(0, 0, i < alanlar.Length - 1 ? 10 : 0, 0); fe.VerticalAlignment = VerticalAlignment.Bottom; }
            Grid.SetColumn(alan, i);
            g.Children.Add(alan);
        }
        return g;
    }

    /// <summary>
    /// Example: null or "auto" (any case) gives Auto, "*" gives one star, "2.5*" gives 2.5 stars,
    /// and "120" gives 120 pixels.
    /// </summary>
    static GridLength Uzunluk(string metin)
    {
        var m = (metin ?? "Auto").Trim();
        if (m.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        // Numbers are parsed with the invariant culture, so a dot is the decimal separator; text
        // that is not a number throws.
        if (m.EndsWith('*')) return new GridLength(m.Length == 1 ? 1 : double.Parse(m[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
        return new GridLength(double.Parse(m, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Başlıklı tablo; hücre metin, öğe ya da boş. bosMesaj ve bos aynı şeydir: satır yokken gösterilen metin.
    /// Sayfaya sığmayan tablo yana kayar (TabloKaydirici); p8 bunu değiştirmez.</summary>
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar,
        object?[]? altBilgi = null, Action<int>? p4 = null, string? bosMesaj = null, bool bicimle = false,
        Func<int, string?>? satirRenkKural = null, bool p8 = false, string? bos = null)
    {
        // The inputs are materialized once because they are counted and indexed below.
        var s = sutunlar.ToList(); var r = satirlar.ToList();
        // With no rows, no header is drawn. The message comes from bosMesaj, then bos, then "Kayıt
        // yok.".
        if (r.Count == 0) return Bos(bosMesaj ?? bos ?? "Kayıt yok.");
        var g = new TabloIzgarasi();
        foreach (var c in s) g.ColumnDefinitions.Add(new ColumnDefinition { Width = Uzunluk(c.Genislik), MinWidth = c.MinGenislik });
        // Adds one grid row: first a full-width border that draws the bottom line and the optional
        // background, then the cells over it.
        void Satir(object?[] hucreler, int satir, Brush? zemin, bool kalin)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cizgi = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Background = zemin ?? Brushes.Transparent };
            cizgi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // The span is kept at least 1 even when there are no columns.
            Grid.SetRow(cizgi, satir); Grid.SetColumnSpan(cizgi, Math.Max(1, s.Count));
            g.Children.Add(cizgi);
            // Cells beyond the column count are ignored, and a short row leaves its trailing
            // columns empty.
            for (var i = 0; i < s.Count && i < hucreler.Length; i++)
            {
                // A null cell draws nothing, and a UIElement is used as is. Anything else becomes
                // text through Cevir.Metin, bold in the header and footer, and wrapping when the
                // column's Sarar is set.
                UIElement? o = hucreler[i] switch
                {
                    null => null,
                    UIElement e => e,
                    var v => Yazi(Cevir.Metin(v), kalin: kalin, k: s[i].Sarar),
                };
                if (o is null) continue;
                if (o is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(8, 6, 8, 6);
                    if (s[i].Sag) fe.HorizontalAlignment = HorizontalAlignment.Right;
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                Grid.SetRow(o, satir); Grid.SetColumn(o, i);
                g.Children.Add(o);
            }
        }
        // The header sits in grid row 0. If CardAltBrush is not found, the lookup yields null and
        // Satir falls back to a transparent background.
        Satir(s.Select(c => (object?)c.Baslik).ToArray(), 0, (Brush)Application.Current.TryFindResource("CardAltBrush"), true);
        // Data row i goes to grid row i+1, but the colour rule gets the 0-based data index; for
        // example, the second data row is index 1 at grid row 2.
        for (var i = 0; i < r.Count; i++) Satir(r[i], i + 1, satirRenkKural?.Invoke(i) is { } renk ? Tema.AcikRenk(renk) : null, false);
        // The footer, when given, goes right after the last data row and is drawn bold.
        if (altBilgi is not null) Satir(altBilgi, r.Count + 1, null, true);
        return new TabloKaydirici { Content = g };
    }

    /// <summary>
    /// These thin factories forward their arguments to the field-control constructors.
    /// </summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosEtiket = null) => new(etiket, secenekler, secili, bosEtiket);
    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu);
    public static MetinAlani UzunMetin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu, uzun: true);
    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int basamak = 2, string? birim = null, bool p5 = false,
        object? p6 = null, object? p7 = null, decimal? min = null, decimal? max = null) => new(etiket, deger, basamak, birim, min, max);
    public static SifreAlani Sifre(string? etiket) => new(etiket);
    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => new(etiket, deger);
}
