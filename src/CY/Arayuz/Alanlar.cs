/*
 * Layout panels and labelled input fields used to build pages and forms. Yigin and IzgaraPanel lay
 * out their children with their own measure and arrange passes and put Bosluk between them;
 * IzgaraPanel also drops columns when a cell would get narrower than MinGenislik. TabloKaydirici
 * works with TabloIzgarasi: it first measures the grid at page width, then reads the recorded
 * natural width to decide whether sideways scrolling is needed. The field classes derive from
 * EtiketliAlan, which adds an optional caption above the control, and each exposes its control as
 * Kutu plus a typed value property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Çocuklarını sarmadan, aralarında boşlukla dizen yığın; sonradan eklenenlere de uygular.</summary>
public class Yigin : StackPanel
{
    /// <summary>
    /// The gap goes only between consecutive visible children, so n visible children take (n - 1) *
    /// Bosluk extra; three children with Bosluk 8 add 16.
    /// </summary>
    public double Bosluk { get; set; }
    bool Yatay => Orientation == Orientation.Horizontal;

    protected override Size MeasureOverride(Size sinir)
    {
        // Children get unlimited length along the stacking direction and the panel's limit across
        // it, so each reports its natural length.
        var cocukSiniri = Yatay ? new Size(double.PositiveInfinity, sinir.Height) : new Size(sinir.Width, double.PositiveInfinity);
        double boy = 0, en = 0; var n = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Collapsed children are still measured before being skipped, but they add neither
            // size nor a gap.
            c.Measure(cocukSiniri);
            if (c.Visibility == Visibility.Collapsed) continue;
            boy += Yatay ? c.DesiredSize.Width : c.DesiredSize.Height;
            // The cross size is the largest child's, not a sum.
            en = Math.Max(en, Yatay ? c.DesiredSize.Height : c.DesiredSize.Width);
            n++;
        }
        boy += Math.Max(0, n - 1) * Bosluk;
        return Yatay ? new Size(boy, en) : new Size(en, boy);
    }

    protected override Size ArrangeOverride(Size alan)
    {
        double konum = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Collapsed children are arranged into an empty rect and do not advance the position.
            if (c.Visibility == Visibility.Collapsed) { c.Arrange(new Rect()); continue; }
            var d = c.DesiredSize;
            // Each visible child gets its desired length along the axis and the panel's full cross
            // size. The position then moves past it plus one gap.
            if (Yatay) { c.Arrange(new Rect(konum, 0, d.Width, alan.Height)); konum += d.Width + Bosluk; }
            else { c.Arrange(new Rect(0, konum, alan.Width, d.Height)); konum += d.Height + Bosluk; }
        }
        // Always reports the whole offered size as used.
        return alan;
    }
}

/// <summary>Kutucuklar: en çok Sutun sütun, hücre MinGenislik'ten darsa daha az.</summary>
public class IzgaraPanel : Panel
{
    /// <summary>
    /// Upper bound on columns; values below 1 are treated as 1.
    /// </summary>
    public int Sutun { get; set; } = 2;
    public double Bosluk { get; set; } = 12;
    public double MinGenislik { get; set; }

    /// <summary>
    /// Starts from Sutun and removes columns while a cell would be narrower than MinGenislik. With
    /// Sutun 2, Bosluk 12, MinGenislik 260 and width 500, a cell would be (500 - 12) / 2 = 244, so
    /// one column remains; width 600 gives 294 and keeps two. With unlimited width, Sutun is kept.
    /// </summary>
    int SutunSayisi(double en)
    {
        var n = Math.Max(1, Sutun);
        while (n > 1 && !double.IsInfinity(en) && (en - (n - 1) * Bosluk) / n < MinGenislik) n--;
        return n;
    }

    protected override Size MeasureOverride(Size sinir)
    {
        var n = SutunSayisi(sinir.Width);
        // Cell width is what is left after the gaps, split evenly; it is unlimited when the
        // offered width is.
        var hucre = double.IsInfinity(sinir.Width) ? double.PositiveInfinity : Math.Max(0, (sinir.Width - (n - 1) * Bosluk) / n);
        double toplam = 0, satir = 0, genis = 0; var i = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(new Size(hucre, double.PositiveInfinity));
            satir = Math.Max(satir, c.DesiredSize.Height); genis = Math.Max(genis, c.DesiredSize.Width);
            // After every n-th child a row closes, and that row's tallest child plus one gap is
            // added to the total.
            if (++i % n == 0) { toplam += satir + Bosluk; satir = 0; }
        }
        toplam += satir;
        // The trailing gap is dropped only when the last row was full. With n 2 and row heights
        // r1, r2, three children give r1 + 12 + r2 and four give r1 + 12 + r2. With unconstrained
        // width, the width is the widest child times n plus the gaps; otherwise the full offered
        // width is claimed.
        return new Size(double.IsInfinity(hucre) ? genis * n + (n - 1) * Bosluk : sinir.Width, Math.Max(0, i % n == 0 && i > 0 ? toplam - Bosluk : toplam));
    }

    protected override Size ArrangeOverride(Size alan)
    {
        var n = SutunSayisi(alan.Width);
        // Columns are recomputed from the arranged width. Cells are evenly sized, and each row is
        // as tall as its tallest child's desired height.
        var hucre = Math.Max(0, (alan.Width - (n - 1) * Bosluk) / n);
        var cocuklar = InternalChildren.Cast<UIElement>().ToList();
        double y = 0;
        for (var bas = 0; bas < cocuklar.Count; bas += n)
        {
            var satir = cocuklar.Skip(bas).Take(n).ToList();
            var yukseklik = satir.Max(c => c.DesiredSize.Height);
            for (var j = 0; j < satir.Count; j++) satir[j].Arrange(new Rect(j * (hucre + Bosluk), y, hucre, yukseklik));
            y += yukseklik + Bosluk;
        }
        return alan;
    }
}

/// <summary>Tablo ızgarası; son ölçümdeki doğal genişliğini (sığmasa da kırpılmamış) tutar.</summary>
public class TabloIzgarasi : Grid
{
    public double DogalGenislik { get; private set; }

    protected override Size MeasureOverride(Size sinir)
    {
        // Grid's desired width can exceed the constraint; it is recorded here before the layout
        // system clips it.
        var boy = base.MeasureOverride(sinir);
        DogalGenislik = boy.Width;
        return boy;
    }
}

/// <summary>Tablonun kaydırıcısı: sayfaya sığan tablo sayfa genişliğinde ölçülür (sütunları sarar), sığmayan yana kayar;
/// fare tekerleğini yutmaz, sayfa kaymaya devam eder.</summary>
public class TabloKaydirici : ScrollViewer
{
    /// <summary>
    /// Vertical scrolling is off so that the surrounding page scroller handles height.
    /// </summary>
    public TabloKaydirici() => VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

    protected override Size MeasureOverride(Size sinir)
    {
        if (Content is TabloIzgarasi g && !double.IsInfinity(sinir.Width))
        {
            // Measuring the grid at page width first refreshes DogalGenislik before the decision
            // below.
            g.Measure(new Size(sinir.Width, double.PositiveInfinity));
            // With Auto, the base viewer measures the content with unlimited width and it scrolls
            // sideways; with Disabled, it is held to the page width and wraps. The 0.5 margin
            // keeps an overshoot of under half a pixel from turning scrolling on.
            HorizontalScrollBarVisibility = g.DogalGenislik > sinir.Width + 0.5 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }
        return base.MeasureOverride(sinir);
    }

    /// <summary>
    /// Skipping the base handling leaves the wheel event unhandled, so it bubbles up to the outer
    /// page scroller.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e) { }
}

/// <summary>Etiketli alanların ortak başlığı.</summary>
public abstract class EtiketliAlan : StackPanel
{
    protected EtiketliAlan(string? etiket)
    {
        // The caption is added only for a non-empty label, so the field's control may be the first
        // or the second child.
        if (!string.IsNullOrEmpty(etiket)) Children.Add(new TextBlock { Text = etiket, FontSize = 12, Margin = new Thickness(0, 0, 0, 3), Foreground = Brushes.DimGray });
    }

    /// <summary>Yer tutucu yazılı metin kutusu.</summary>
    protected static Grid IpucluKutu(TextBox kutu, string? ipucu)
    {
        var g = new Grid();
        g.Children.Add(kutu);
        if (string.IsNullOrEmpty(ipucu)) return g;
        // The hint is overlaid in the same grid cell and ignores hit testing, so clicks reach the
        // text box.
        var yer = new TextBlock { Text = ipucu, Foreground = Brushes.Gray, Margin = new Thickness(6, 4, 0, 0), IsHitTestVisible = false, FontStyle = FontStyles.Italic };
        // The hint shows only while the box is empty; this runs once now for the initial text and
        // again on every change.
        void Guncelle() => yer.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        g.Children.Add(yer);
        return g;
    }
}

public class SecimAlani : EtiketliAlan
{
    public ComboBox Kutu { get; } = new() { MinHeight = 28 };
    public event EventHandler? Degisti;

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket) : base(etiket)
    {
        // The optional empty entry comes first and carries a null Tag, so choosing it makes
        // SeciliDeger null.
        if (bosEtiket is not null) Kutu.Items.Add(new ComboBoxItem { Content = bosEtiket, Tag = null });
        foreach (var s in secenekler) Kutu.Items.Add(new ComboBoxItem { Content = s.Etiket, Tag = s.Deger });
        // Selects the item whose Tag equals secili. If none matches, it falls back to the first
        // item when there is an empty entry or no requested value, and otherwise leaves nothing
        // selected.
        Kutu.SelectedItem = Kutu.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == secili) ?? (bosEtiket is not null || secili is null ? Kutu.Items.Cast<object>().FirstOrDefault() : null);
        // Subscribed after the initial selection, so constructing the field does not raise
        // Degisti.
        Kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(Kutu);
    }

    public string? SeciliDeger => (Kutu.SelectedItem as ComboBoxItem)?.Tag as string;
}

public class SayiAlani : EtiketliAlan
{
    /// <summary>
    /// basamak sets the rounding and display digits; min and max are inclusive bounds, and either
    /// may be absent.
    /// </summary>
    readonly int basamak; readonly decimal? min, max;
    public TextBox Kutu { get; } = new() { MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };
    public bool SabitBasamak { get; set; } = true;

    public SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, decimal? min, decimal? max) : base(etiket)
    {
        this.basamak = basamak; this.min = min; this.max = max;
        // The initial text is formatted here, before any later assignment to SabitBasamak can
        // affect it.
        if (deger is { } d) Kutu.Text = Bicim(d);
        Kutu.LostFocus += (_, _) =>
        {
            // On leaving the box, a valid value is rewritten in canonical form. Non-empty text
            // that Deger rejects gets a red border; anything else gets the default border.
            if (Deger is { } v && SabitBasamak) Kutu.Text = Bicim(v);
            Kutu.BorderBrush = Kutu.Text.Trim().Length > 0 && Deger is null ? Tema.Renk("kirmizi") : SystemColors.ControlDarkBrush;
        };
        var satir = new DockPanel();
        if (!string.IsNullOrEmpty(birim))
        {
            var b = new TextBlock { Text = birim, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
            DockPanel.SetDock(b, Dock.Right); satir.Children.Add(b);
        }
        satir.Children.Add(Kutu);
        Children.Add(satir);
    }

    /// <summary>
    /// Rounds half away from zero, then prints either fixed digits or up to ten digits with
    /// trailing zeros trimmed. With basamak 2, 3.145 becomes 3.15, and 3.1 prints as 3.10 in fixed
    /// mode or 3.1 otherwise.
    /// </summary>
    string Bicim(decimal d) => Math.Round(d, basamak, MidpointRounding.AwayFromZero).ToString(SabitBasamak ? "F" + basamak : "0.##########", Tr.Kultur);

    /// <summary>Girilen sayı; boş, okunamayan ya da aralık dışı değer null.</summary>
    public decimal? Deger
    {
        get
        {
            // All spaces are removed, so spaces used as digit grouping do not reach the number
            // check.
            var t = Kutu.Text.Trim().Replace(" ", "");
            if (!Cevir.SayisalMi(t)) return null;
            var d = Cevir.Ondalik(t);
            // Out-of-range values become null just like unreadable ones; the bounds themselves are
            // accepted.
            return (min is { } a && d < a) || (max is { } b && d > b) ? null : d;
        }
    }
}

public class MetinAlani : EtiketliAlan
{
    public TextBox Kutu { get; } = new() { MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };

    public MetinAlani(string? etiket, string? deger, string? ipucu, bool uzun = false) : base(etiket)
    {
        Kutu.Text = deger ?? string.Empty;
        if (uzun) { Kutu.AcceptsReturn = true; Kutu.TextWrapping = TextWrapping.Wrap; Kutu.MinHeight = 64; Kutu.VerticalContentAlignment = VerticalAlignment.Top; }
        Children.Add(IpucluKutu(Kutu, ipucu));
    }

    /// <summary>
    /// Whitespace-only input counts as empty; otherwise the trimmed text is returned.
    /// </summary>
    public string? Deger => Kutu.Text.Trim().Length == 0 ? null : Kutu.Text.Trim();
}

public class SifreAlani : EtiketliAlan
{
    public PasswordBox Kutu { get; } = new() { MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };
    public SifreAlani(string? etiket) : base(etiket) => Children.Add(Kutu);
    /// <summary>
    /// Returns the raw password without trimming; it is empty rather than null when nothing was
    /// typed.
    /// </summary>
    public string Deger => Kutu.Password;
}

public class TarihAlani : EtiketliAlan
{
    public DatePicker Kutu { get; } = new() { MinHeight = 28 };
    public event EventHandler? Degisti;

    public TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        Kutu.SelectedDate = deger;
        // Subscribed after the initial date is set, so only user changes raise Degisti.
        Kutu.SelectedDateChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(Kutu);
    }

    public DateTime? Deger => Kutu.SelectedDate;
}
