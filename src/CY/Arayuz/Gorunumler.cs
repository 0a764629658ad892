/*
 * Builds the schema-driven screens: a newest-first list of a table's records, one record's detail
 * page with its line items and actions, and the operation log. Hucre turns one field of a record
 * into display text. The list, the detail card and the line-item rows all use it, so a format
 * change there shows on all of them. Yazilir decides whether the list and detail pages get their
 * writing buttons, and opening, editing and printing go through Gezgin.
 */
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Şemadan üretilen görünümler: tablo listesi, kayıt ayrıntısı, işlem kaydı.</summary>
internal static class Gorunumler
{
    /// <summary>
    /// Row cap for Liste and IslemKaydi. When Liste gets exactly this many rows, its subtitle adds
    /// the "en yeni" note because older rows may have been left out.
    /// </summary>
    const int ListeSiniri = 300;

    /// <summary>Alanın gösterilen metni: seçenek etiketi, başvurulan kaydın adı, biçimli tarih ve sayı.</summary>
    internal static string Hucre(Uygulama app, TabloTanimi t, AlanTanimi a, Kayit k)
    {
        // Virtual fields are computed by app.SanalDeger; every other field is read from the record
        // by its name.
        var v = a.Sanal ? app.SanalDeger(t.Ad, a.Ad, k) : k[a.Ad];
        // Values for which Cevir.NullVeyaBos holds show as an empty string and never reach the
        // formatters below.
        if (Cevir.NullVeyaBos(v)) return string.Empty;
        // For "ref", the referenced record's display name is used when the field has a Ref and
        // that name is non-empty; otherwise the value itself goes through Cevir.Metin. For
        // "bayrak", any nonzero integer reads "Evet" and zero reads "Hayır".
        return a.Tur switch
        {
            "secim" or "coklu" => app.Goster(t.Ad, a.Ad, v),
            "ref" => a.Ref is { } r && app.GorunumAdi(r, Cevir.Tam(v)) is { Length: > 0 } ad ? ad : Cevir.Metin(v),
            "bayrak" => Cevir.Tam(v) != 0 ? "Evet" : "Hayır",
            "tarih" => Tr.TarihBicim(v),
            "zaman" => Tr.TarihSaatBicim(v),
            "ondalik" => Tr.SayiKisa(Cevir.Ondalik(v)),
            _ => Cevir.Metin(v),
        };
    }

    /// <summary>Kullanıcı tabloya yazabilir ve tablo bir kalem tablosu değil (kalemler üst kaydın formunda değişir).</summary>
    static bool Yazilir(Uygulama app, TabloTanimi t) => !app.Sema.Tablolar.Any(x => x.Kalem?.Tablo == t.Ad) && app.Kimlik.Izin(t.Ad, "yaz");

    public static SayfaIcerigi Liste(Uygulama app, TabloTanimi t, object? filtre)
    {
        var kosul = new Kosul();
        // filtre is kept whole for the Yeni button below, while its name/value pairs become this
        // list's equality conditions.
        foreach (var (ad, deger) in SayfaBaglami.Ozellikler(filtre)) kosul[ad] = deger;
        var satirlar = app.Listele(t.Ad, kosul, "id DESC", ListeSiniri);
        var alanlar = t.Alanlar.ToList();
        var renk = app.Davranis.Renkler.GetValueOrDefault(t.Ad);
        // The leading unnamed column holds the "Aç" link. "tam" and "ondalik" columns are
        // right-aligned, and "metin" columns wrap.
        var sutunlar = new List<TabloSutunu> { new("", false, "Auto") };
        sutunlar.AddRange(alanlar.Select(a => new TabloSutunu(a.Etiket, a.Tur is "tam" or "ondalik", "Auto", 0, a.Tur == "metin")));
        // The row colour rule indexes satirlar by data-row position, which matches the order of
        // the rows handed to Ui.Tablo.
        var tablo = Ui.Tablo(sutunlar,
            satirlar.Select(k => new object?[] { Ui.Baglanti("Aç", () => Gezgin.Ac(t.Ad, k.Id)) }.Concat(alanlar.Select(a => (object?)Hucre(app, t, a, k))).ToArray()).ToList(),
            bosMesaj: "Kayıt yok.", satirRenkKural: renk is null ? null : i => renk(satirlar[i], app));
        // Example: a filter on one field over 300 rows gives "Süzgeç: <label> = <value> · 300
        // kayıt (en yeni 300)", and no filter with 12 rows gives "12 kayıt". A key with no
        // matching field shows as the key itself.
        var icerik = new SayfaIcerigi(tablo)
        {
            AltBaslik = (kosul.Count > 0 ? "Süzgeç: " + string.Join(", ", kosul.Select(p => $"{t.Alan(p.Key)?.Etiket ?? p.Key} = {app.Goster(t.Ad, p.Key, p.Value)}")) + " · " : "")
                + $"{satirlar.Count} kayıt" + (satirlar.Count == ListeSiniri ? $" (en yeni {ListeSiniri})" : ""),
        };
        if (kosul.Count > 0) icerik.Aksiyonlar.Add(Ui.Buton("Süzgeci kaldır", "ikincil", "liste", () => Gezgin.Liste(t.Ad)));
        if (Yazilir(app, t))
            icerik.Aksiyonlar.Add(Ui.Buton("Yeni", "ana", "kaydet", () => { if (Gezgin.YeniKayit(t.Ad, filtre) is { } id) Gezgin.Ac(t.Ad, id); }));
        return icerik;
    }

    public static object Detay(Uygulama app, TabloTanimi t, long id, Action listeyeDon)
    {
        var k = app.Bul(t.Ad, id);
        // The record may no longer exist, so a message replaces the page.
        if (k is null) return Ui.Bos("Kayıt bulunamadı (silinmiş olabilir).");
        var y = Ui.Dikey(16);
        // Behaviour-defined sections come first; one whose result AnaPencere.Oge turns into null
        // is skipped.
        foreach (var f in Davranis.Al(app.Davranis.Detaylar, t.Ad))
            if (AnaPencere.Oge(f(k, app)) is { } bolum) y.Children.Add(bolum);
        y.Children.Add(Ui.Kart(Ui.TanimListesi(t.Alanlar.Select(a => (a.Etiket, Hucre(app, t, a, k) is { Length: > 0 } h ? h : "—")).ToArray()), "Bilgiler"));
        // Line items are child rows whose Anahtar column equals this id. That column is left out
        // of the table because every row would repeat the same id.
        if (t.Kalem is { } kt && app.Sema.Tablo(kt.Tablo) is { } kalemT)
        {
            var kalemler = app.Listele(kt.Tablo, new Kosul { [kt.Anahtar] = id });
            var alanlar = kalemT.Alanlar.Where(a => a.Ad != kt.Anahtar).ToList();
            y.Children.Add(Ui.Kart(Ui.Tablo(alanlar.Select(a => new TabloSutunu(a.Etiket, a.Tur is "tam" or "ondalik")),
                kalemler.Select(x => alanlar.Select(a => (object?)Hucre(app, kalemT, a, x)).ToArray()).ToList(), bos: "Kalem yok."), kalemT.Baslik));
        }
        var icerik = new SayfaIcerigi(y) { AltBaslik = app.GorunumAdi(t.Ad, id) };
        // A document gets a print button only when it belongs to this table and has a writer, and
        // also either has no condition or its condition holds for this record.
        foreach (var (belge, (baslik, tablo)) in app.Sema.Belgeler)
            if (tablo == t.Ad && app.Davranis.BelgeYazicilari.ContainsKey(belge)
                && (!app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) || kosul(k, app)))
                icerik.Aksiyonlar.Add(Ui.Buton(baslik, "ikincil", "yazdir", () => Gezgin.Yazdir(t.Ad, id, belge)));
        if (Yazilir(app, t))
        {
            icerik.Aksiyonlar.Add(Ui.Buton("Düzenle", "ana", "kaydet", () => { if (Gezgin.Duzenle(t.Ad, id)) Gezgin.Yenile(); }));
            icerik.Aksiyonlar.Add(Ui.Buton("Sil", "tehlike", null, () =>
            {
                // Goes back to the list only when the user confirms and KayitIslemleri.Dene
                // reports success.
                if (MessageBox.Show($"{app.GorunumAdi(t.Ad, id)} silinsin mi?", "Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                    && KayitIslemleri.Dene(app, () => app.Sil(t.Ad, id)))
                    listeyeDon();
            }));
        }
        return icerik;
    }

    public static UIElement IslemKaydi(Uygulama app)
    {
        var satirlar = app.Listele("islem_kaydi", new Kosul(), "id DESC", ListeSiniri);
        // Operation label: the behaviour name first, then the schema name, then the raw code.
        string IslemAdi(string islem) => app.Davranis.IslemAdlari.GetValueOrDefault(islem) ?? app.Sema.Islemler.GetValueOrDefault(islem) ?? islem;
        return Ui.Tablo(new TabloSutunu[] { "Zaman", "Kullanıcı", "İşlem", "Tablo", new("Kayıt", true), new("Açıklama", false, "*", 200, true) },
            satirlar.Select(k =>
            {
                var t = app.Sema.Tablo(k.Metin("tablo"));
                // The record id becomes a link only for a known, non-Sistem table whose record
                // still exists; otherwise it is plain text. This costs one app.Bul per row.
                object? kayit = t is not null && !t.Sistem && app.Bul(t.Ad, k.Tam("kayit_id")) is not null
                    ? Ui.Baglanti(k.Metin("kayit_id"), () => Gezgin.Ac(t.Ad, k.Tam("kayit_id"))) : k.Metin("kayit_id");
                return new object?[]
                {
                    Tr.TarihSaatBicim(k["zaman"]), k.Bos("kullanici_id") ? "Sistem" : app.GorunumAdi("kullanici", k.Tam("kullanici_id")),
                    IslemAdi(k.Metin("islem")), t?.Baslik ?? k.Metin("tablo"), kayit, k.Metin("aciklama"),
                };
            }).ToList(), bos: "İşlem kaydı yok.");
    }
}
