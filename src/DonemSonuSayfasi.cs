/*
 * Builds the period-close page for a chosen month. It takes the month and the active tab from the
 * page parameters, keeps the residents who were present in that month, and draws one of three
 * tabs: a daily attendance calendar, monthly accruals for family-paid residents, or the ministry
 * entitlement list. Ciz writes both parameters back before every refresh, so each change rebuilds
 * the whole page from them. The family tab creates draft accruals for checked residents and lets
 * an administrator approve every draft of the month. The ministry tab creates one entitlement
 * draft that holds only error-free rows, and two header buttons export CSV files.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static BrameLor.Cb;

namespace BrameLor;

public static class DonemSonuSayfasi
{
    /// <summary>
    /// Month keys, day headers and CSV numbers are formatted with the invariant culture, so they do
    /// not change with the user's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        // Moving back Day − 1 days gives the first of the current month, and AddMonths(-1) then
        // gives the previous month. For example, on the 15th, AddDays(-14) lands on the 1st. The
        // previous month is the default period.
        var varsayilanAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM", Inv);
        var ay = M(b.Al("ay", varsayilanAy));
        // An empty parameter falls back to the default month rather than reaching AySinir.
        if (ay.Length == 0) ay = varsayilanAy;
        var (a, bb) = AySinir(ay);
        // The month key is taken again from the first seven characters of the period start. Every
        // later filter, document key and file name therefore uses the form AySinir settled on, not
        // the raw parameter text.
        ay = a[..7];
        var sekme = M(b.Al("sekme", "aile"));
        // Any unknown tab value falls back to the family tab.
        if (sekme is not ("takvim" or "aile" or "bakanlik")) sekme = "aile";
        var donemAdi = DonemAdi(a);

        // Git writes the current month and tab first and then the changed key. The changed key
        // overrides its slot and the other value survives the refresh.
        void Git(string ad, string deger)
        {
            b.Parametreler["ay"] = ay;
            b.Parametreler["sekme"] = sekme;
            b.Parametreler[ad] = deger;
            b.Yenile();
        }

        // Residents of every listed status are fetched, including departed and deceased ones, and
        // then filtered by date text using ordinal comparison. A resident is kept when admitted on
        // or before the period end and either never departed or departed on or after the period
        // start. A resident with no admission date is always dropped.
        var sakinler = app.Listele("sakin", new() { ["durum"] = new[] { "aktif", "izinde", "hastanede", "ayrildi", "vefat" } }, "ad_soyad ASC", null, 0)
            .Where(s => !s.Bos("kabul_tarihi") && string.CompareOrdinal(s.Metin("kabul_tarihi"), bb) <= 0
                && (s.Bos("ayrilis_tarihi") || string.CompareOrdinal(s.Metin("ayrilis_tarihi"), a) >= 0)).ToList();
        // Residents are split by payment source. A source value contained in both sets puts the
        // resident on both tabs.
        var aileSakin = sakinler.Where(s => Aile.Contains(s.Metin("odeme_kaynagi"))).ToList();
        var bakanlikSakin = sakinler.Where(s => Bakanlik.Contains(s.Metin("odeme_kaynagi"))).ToList();
        // Only the lowest-id, non-cancelled ministry entitlement of the month is loaded. It
        // decides whether the ministry tab shows a link to it or a create button.
        var mevcutHakedis = app.Listele("tahakkuk", new()
        {
            ["tur"] = "bakanlik_hakedis",
            ["donem"] = ay,
            ["durum !="] = "iptal",
        }, "id ASC", 1).FirstOrDefault();

        Yigin icerik = Ui.Dikey(16);

        var ayBasi = Saat.Bugun.AddDays(1 - Saat.Bugun.Day);
        // The 25 options are the current month and the 24 before it, newest first.
        var secenekler = Enumerable.Range(0, 25).Select(i =>
        {
            var d = ayBasi.AddMonths(-i);
            return new SecimOgesi(d.ToString("yyyy-MM", Inv), Tr.AyAdi(d.Month) + " " + d.Year.ToString(Inv));
        }).ToList();
        if (secenekler.All(x => x.Deger != ay))
            secenekler.Add(new SecimOgesi(ay, donemAdi)); // arşivdeki bir ay açıldıysa kendisi de listede
        var donemSecim = Ui.Secim("Dönem", secenekler, ay);
        donemSecim.Width = 200;
        donemSecim.HorizontalAlignment = HorizontalAlignment.Left;
        // If nothing is selected or the month already shown is picked again, the handler returns
        // without rebuilding the page.
        donemSecim.Degisti += delegate
        {
            var yeni = donemSecim.SeciliDeger;
            if (yeni is null || yeni == ay) return;
            Git("ay", yeni);
        };
        icerik.Children.Add(Ui.Kart(donemSecim, null, null, null, new Thickness(16, 12, 16, 12)));

        icerik.Children.Add(Ui.Segment(new (string, bool, Action)[]
        {
            ("Aile tahakkuku", sekme == "aile", () => Git("sekme", "aile")),
            ("Bakanlık hak edişi", sekme == "bakanlik", () => Git("sekme", "bakanlik")),
            ("Devam takvimi", sekme == "takvim", () => Git("sekme", "takvim")),
        }));

        // The lock warning depends only on DonemKilitli for the period start, and it appears above
        // whichever tab is open.
        if (Cb.DonemKilitli(app, a))
            icerik.Children.Add(Ui.Uyari(donemAdi + " dönemi onaylı tahakkukla kilitli: bu aya düşen devam hareketlerini yalnızca yönetici değiştirebilir; fark için ek tahakkuk hazırlayın.", "bilgi"));

        // These buttons go into the page header, not into a tab. Their closures capture the lists
        // computed in this render, so an export reflects the data as it was loaded.
        var aksiyonlar = new List<UIElement>();
        aksiyonlar.Add(Ui.Buton("Hak ediş dökümü (CSV)", "hayalet", "indir", () => HakedisDokumu(app, bakanlikSakin, a, bb, ay)));
        aksiyonlar.Add(Ui.Buton("e-Fatura aktarım (CSV)", "hayalet", "indir", () => FaturaAktarim(app, ay, donemAdi),
            "Onaylı tahakkuklar — entegratör içe aktarım dosyası"));

        // Only the selected tab is built, so the other tabs' per-resident queries do not run.
        if (sekme == "takvim") icerik.Children.Add(Takvim(app, sakinler, a, bb, donemAdi));
        else if (sekme == "aile") icerik.Children.Add(AileSekmesi(app, b, aileSakin, a, bb, ay, donemAdi));
        else icerik.Children.Add(BakanlikSekmesi(app, b, bakanlikSakin, mevcutHakedis, a, bb, ay, donemAdi));

        var sayfa = new SayfaIcerigi(icerik, null) { AltBaslik = donemAdi };
        sayfa.Aksiyonlar.AddRange(aksiyonlar);
        return sayfa;
    }

    /// <summary>Takvim: satırlar sakin, sütunlar gün; hücrelerde K/İ/H/A/V devam kodları. Sakin adı sakin kartını açar.</summary>
    private static UIElement Takvim(Uygulama app, List<Kayit> sakinler, string a, string bb, string donemAdi)
    {
        // Days are listed by stepping Ekle one day at a time from the period start until the text
        // passes the period end in ordinal order.
        var gunler = new List<string>();
        for (var g = a; string.CompareOrdinal(g, bb) <= 0; g = Ekle(g, 1)) gunler.Add(g);

        var sutunlar = new List<TabloSutunu> { new("Sakin", false, "Auto", 150) };
        // The column header is the day number taken from characters 8–9 and parsed to drop a
        // leading zero, so "05" becomes "5".
        sutunlar.AddRange(gunler.Select(d => new TabloSutunu(int.Parse(d.AsSpan(8, 2), provider: Inv).ToString(Inv), false, "44")));
        sutunlar.Add(new("K", true, "48")); sutunlar.Add(new("İ", true, "48")); sutunlar.Add(new("H", true, "48")); sutunlar.Add(new("Toplam", true, "72"));

        var satirlar = new List<object?[]>();
        foreach (var s in sakinler)
        {
            // A day with no code in the dictionary shows an empty cell.
            var kod = GunKodlari(app, s, a, bb);
            var sid = s.Id;
            int Say(string k) => kod.Values.Count(x => x == k);
            var hucreler = new List<object?> { Ui.Baglanti(s.Metin("ad_soyad"), () => Gezgin.Ac("sakin", sid)) };
            foreach (var d in gunler)
                hucreler.Add(GunHucresi(kod.TryGetValue(d, out var k0) ? k0 : ""));
            hucreler.Add(Say("K").ToString(Inv)); hucreler.Add(Say("İ").ToString(Inv)); hucreler.Add(Say("H").ToString(Inv));
            // The total adds only K, İ and H days. A and V days appear in the grid but are not
            // counted.
            hucreler.Add(Ui.Kalin((Say("K") + Say("İ") + Say("H")).ToString(Inv)));
            satirlar.Add(hucreler.ToArray());
        }
        var tablo = Ui.Tablo(sutunlar, satirlar, bos: "Bu dönemde kurumda bulunan sakin yok.");
        return Ui.Dikey(10,
            Ui.Kart(tablo, "Devam takvimi — " + donemAdi),
            Ui.Ipucu("K kurumda · İ izinde · H hastanede · A ayrıldı · V vefat. İzin ve hastane gece bazlı sayılır (çıkış günü dışarıda, dönüş günü kurumda). Bir günü düzeltmek için ilgili devam hareketini düzenleyin; değişiklik işlem kaydına yazılır."));
    }

    private static UIElement GunHucresi(string kod)
    {
        // Each code maps to a pair of theme resource keys. An empty or unknown code gets no
        // background, only muted text.
        var (fon, yazi) = kod switch
        {
            "K" => ("OkLightBrush", "OkBrush"),
            "İ" => ("WarnLightBrush", "WarnBrush"),
            "H" => ("InfoLightBrush", "InfoBrush"),
            "A" or "V" => ("CardAltBrush", "MutedBrush"),
            _ => ((string?)null, "MutedBrush"),
        };
        var metin = new TextBlock { Text = kod, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // SetResourceReference keeps the colours tied to the resource keys, so the cells follow a
        // theme change.
        metin.SetResourceReference(TextBlock.ForegroundProperty, yazi);
        var hucre = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(4), Child = metin, HorizontalAlignment = HorizontalAlignment.Center };
        if (fon is not null) hucre.SetResourceReference(Border.BackgroundProperty, fon);
        return hucre;
    }

    /// <summary>Aile ödemeli sakinler: ay içinde girenler kıstlanır; tahakkuk yoksa taslağı seçimle üretilir, varsa satıra bağlanır.</summary>
    private static UIElement AileSekmesi(Uygulama app, SayfaBaglami b, List<Kayit> aileSakin, string a, string bb,
        string ay, string donemAdi)
    {
        var satirlar = new List<object[]>();
        var secimler = new List<(long Sid, System.Windows.Controls.CheckBox Box)>();
        // ara sums the amounts of every shown row, including rows that already have an accrual.
        // taslakAday counts only rows without one.
        var ara = 0m; var taslakAday = 0;
        foreach (var s in aileSakin)
        {
            var t = AileTahakkukSatir(app, s, a, bb);
            // A resident for whom AileTahakkukSatir returns null is left out of the table, the
            // totals and the resident count.
            if (t is null) continue;
            // The same filter as the create action is used: one non-cancelled family accrual per
            // resident and month.
            var mevcut = app.Listele("tahakkuk", new()
            {
                ["tur"] = "aile_aylik",
                ["sakin_id"] = s.Id,
                ["donem"] = ay,
                ["durum !="] = "iptal",
            }, "id ASC", 1).FirstOrDefault();
            var muhatap = Muhatap(app, s);
            ara += t.Toplam;
            System.Windows.Controls.CheckBox? secim = null;
            // Only rows without an accrual get a checkbox, checked by default. Its resident id is
            // stored with it so the create action can read the selection later.
            if (mevcut is null) { taslakAday++; secim = new() { IsChecked = true, ToolTip = "Seç", VerticalAlignment = VerticalAlignment.Center }; secimler.Add((s.Id, secim)); }
            var sid = s.Id;
            UIElement sakinHucre = s.Metin("odeme_kaynagi") == "karma"
                ? Ui.Dikey(2, Ui.Baglanti(s.Metin("ad_soyad"), () => Gezgin.Ac("sakin", sid)),
                    Ui.Yazi("Karma ödeme: aile payı", true, 11.5, k: true))
                : Ui.Baglanti(s.Metin("ad_soyad"), () => Gezgin.Ac("sakin", sid));
            UIElement muhatapHucre;
            if (muhatap is not null)
                muhatapHucre = Ui.Yazi(app.GorunumAdi("yakin", muhatap.Value), k: true);
            else
            {
                // A missing invoice recipient is shown in red but does not stop a draft from being
                // created.
                var muhatapYok = Ui.Yazi("Muhatap yok", k: true);
                muhatapYok.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                muhatapHucre = muhatapYok;
            }
            // Each line reads "description  quantity × unit price", with the quantity shown to two
            // decimals.
            var kalemler = Ui.Dikey(2, t.Kalemler.Select(k => Ui.ZenginYazi(k.Metin("aciklama") + "  ",
                (Tr.SayiKisa(k.Ondalik("miktar"), 2) + " × " + Tr.ParaBicim(k.Ondalik("birim_fiyat"), "₺"), false))).ToArray());
            UIElement durum;
            if (mevcut is not null)
            {
                var tid = mevcut.Id;
                durum = Ui.Dikey(3, Ui.Baglanti(mevcut.Metin("belge_no"), () => Gezgin.Ac("tahakkuk", tid)),
                    Ui.SecimRozeti(app, "tahakkuk", "durum", mevcut.Metin("durum")));
            }
            else durum = Ui.Rozet("Yeni", "mavi", true);
            satirlar.Add(new object[]
            {
                secim!,
                sakinHucre,
                muhatapHucre,
                Ui.Yazi(t.Kalinan + (t.Tam ? "" : " (kıst)"), k: true),
                kalemler,
                Ui.Kalin(Tr.ParaBicim(t.Toplam, "₺")),
                durum,
            });
        }
        // The tax rate setting defaults to 10. The estimate is ara × (1 + rate / 100), so 1,000 at
        // 10 becomes 1,100 after rounding to two places.
        var kdv = app.SektorAyarOndalik("kdv_orani", 10m);
        var ozet = Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Aile ödemeli sakin", satirlar.Count.ToString(Tr.Kultur), "kullanicilar", "mavi"),
            Ui.Istatistik("Tahakkuk edilecek", taslakAday.ToString(Tr.Kultur), "fis", "turuncu"),
            Ui.Istatistik("Ara toplam", Tr.ParaBicim(ara, "₺"), "hesap", "mor", "KDV hariç"),
            Ui.Istatistik("KDV dahil (tahmini)", Tr.ParaBicim(Cb.Yuvarla(ara * (1 + kdv / 100), 2), "₺"), "para", "yesil", "%" + Tr.SayiKisa(kdv, 4)),
        }, 4);
        // The footer array has seven entries matching the seven columns, with the total under the
        // amount column.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("", false, "34"),
            new TabloSutunu("Sakin", false, "1.3*", 140),
            new TabloSutunu("Fatura muhatabı", false, "*", 120),
            new TabloSutunu("Gün", false, "Auto"),
            new TabloSutunu("Kalemler", false, "3*", 260, true),
            new TabloSutunu("Tutar", true, "Auto"),
            new TabloSutunu("Durum", false, "Auto"),
        }, satirlar, altBilgi: new object?[] { null, null, null, null, Ui.Kalin("Toplam"), Ui.Kalin(Tr.ParaBicim(ara, "₺")), null },
        bos: "Bu dönemde aile ödemeli sakin yok.");

        var kartAksiyon = (UIElement?)null;
        // The create button appears only when at least one row lacks an accrual and the user may
        // write accruals.
        if (taslakAday > 0 && app.Kimlik.Izin("tahakkuk", "yaz"))
            kartAksiyon = Ui.Buton("Seçililer için taslak oluştur", "ana", "fis", () =>
            {
                // Checkbox states are read when the button is clicked, not when the table is
                // built.
                var secili = secimler.Where(x => x.Box.IsChecked == true).Select(x => x.Sid).ToHashSet();
                var olusan = 0;
                // All drafts are created inside one Db.Islem call.
                if (!CbArayuz.Dene(app, () => app.Db.Islem(() =>
                {
                    foreach (var s in aileSakin)
                    {
                        if (!secili.Contains(s.Id)) continue;
                        // Each row is recomputed at click time. The count check on the next line
                        // skips any resident who already has a non-cancelled accrual for the
                        // month, so repeated clicks do not create duplicates.
                        var t = AileTahakkukSatir(app, s, a, bb);
                        if (t is null) continue;
                        if (app.Say("tahakkuk", new() { ["tur"] = "aile_aylik", ["sakin_id"] = s.Id, ["donem"] = ay, ["durum !="] = "iptal" }) > 0) continue;
                        // A null id with kalemler passed in saves a new accrual together with its
                        // lines. The tax rate is read again from settings at this point.
                        app.Kaydet("tahakkuk", new Kayit
                        {
                            ["tur"] = "aile_aylik",
                            ["donem_bas"] = a,
                            ["donem_bit"] = bb,
                            ["sakin_id"] = s.Id,
                            ["duzenleme_tarihi"] = Tr.Bugun(),
                            ["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 10m),
                            ["durum"] = "taslak",
                            ["aciklama"] = donemAdi + " dönem sonu aile tahakkuku",
                        }, null, t.Kalemler, KaydetSecenek.SessizSecenek);
                        olusan++;
                    }
                })))
                {
                    // On the failure path the page is refreshed and no message or navigation
                    // follows.
                    b.Yenile(); return;
                }
                app.Bildir(olusan > 0 ? "basari" : "bilgi",
                    olusan > 0 ? $"{olusan} sakin için taslak aile tahakkuku oluşturuldu. Kontrol edip onaylayın." : "Oluşturulacak yeni tahakkuk yok.");
                KayitIslemleri.Duyur("tahakkuk");
                // After success the user is taken to the draft accrual list filtered to this
                // month.
                Gezgin.Liste("tahakkuk", new { durum = "taslak", donem = ay });
            });

        var paket = Ui.Dikey(16, ozet, Ui.Kart(tablo, "Aile tahakkuku — " + donemAdi, kartAksiyon));
        // Drafts of both types for the month are counted here, so the approve button on this tab
        // also covers ministry drafts.
        var taslak = app.Say("tahakkuk", new() { ["tur"] = new[] { "aile_aylik", "bakanlik_hakedis" }, ["donem"] = ay, ["durum"] = "taslak" });
        // Administrators get the approve button; other users see only a waiting note.
        if (taslak > 0 && Cb.Yonetici(app))
        {
            var onayla = Ui.Buton(taslak + " taslağı onayla", "basari", "onay", delegate
            {
                var sayac = 0;
                if (CbArayuz.Dene(app, () =>
                {
                    // The administrator check is repeated inside the action. Throwing Hata here
                    // stops the approval before any record changes.
                    if (!Cb.Yonetici(app)) throw new Hata("Tahakkukları yönetici onaylar.");
                    app.Db.Islem(() =>
                    {
                        // Every draft of both types for the month is set to "onayli" inside one
                        // transaction, and sayac counts them for the message.
                        foreach (var k in app.Listele("tahakkuk", new()
                        {
                            ["tur"] = new[] { "aile_aylik", "bakanlik_hakedis" },
                            ["donem"] = ay,
                            ["durum"] = "taslak",
                        }))
                        {
                            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onayli" }, k.Id, null, KaydetSecenek.SessizSecenek);
                            sayac++;
                        }
                    });
                }))
                {
                    app.Bildir("basari", $"{sayac} taslak onaylandı; cariye borç yazıldı ve {ay} dönemi kilitlendi.");
                    KayitIslemleri.Duyur("tahakkuk");
                    KayitIslemleri.Duyur("cari_hareket");
                }
                // The page is refreshed after both success and failure.
                b.Yenile();
            });
            onayla.HorizontalAlignment = HorizontalAlignment.Left;
            paket.Children.Add(onayla);
        }
        else if (taslak > 0)
            paket.Children.Add(Ui.Yazi(taslak + " taslak yönetici onayı bekliyor", true, k: true));
        // The hint is built from the same settings and defaults the calculation reads, so the
        // numbers shown match the current configuration.
        paket.Children.Add(Ui.Ipucu("Kıst: ay içinde giriş / çıkışta kalınan gün × aylık ücret / "
            + Cb.Bolen(app, a) + ". Oda farkı yatak kartından aynı oranla eklenir. İzin indirimi: her izinde "
            + app.SektorAyarTam("izin_indirim_esik_gun", 15) + " günü aşan günler için günlük ücretin %"
            + Tr.SayiKisa(app.SektorAyarOndalik("izin_indirim_orani", 50m), 4)
            + "'i düşülür. Ek hizmetler (ilaç, bez, kuaför) taslağa kalem olarak eklenir. Aynı sakin ve dönem için ikinci tahakkuk açılmaz."));
        return paket;
    }

    private static UIElement BakanlikSekmesi(Uygulama app, SayfaBaglami b, List<Kayit> bakanlikSakin, Kayit? mevcutHakedis,
        string a, string bb, string ay, string donemAdi)
    {
        var satirlar = new List<object[]>();
        decimal toplam = 0; var hatali = 0;
        foreach (var s in bakanlikSakin)
        {
            var r = HakedisSatir(app, s, a, bb);
            if (r.Toplam <= 0) continue; // dönemde hiç geçmemiş
            // A row with errors is still listed and counted in hatali, but its amount is left out
            // of the total and shown struck through.
            if (r.Hatalar.Count > 0) hatali++; else toplam += r.Tutar;
            var uyarilar = r.Hatalar.Select(x => Ui.Rozet(x, "kirmizi", true))
                .Concat(r.Uyarilar.Select(x => Ui.Rozet(x, "sari", true))).ToList();
            var sid = s.Id;
            var tutar = Ui.Yazi(Tr.ParaBicim(r.Tutar, "₺"), false, 13, r.Hatalar.Count == 0);
            if (r.Hatalar.Count > 0) { tutar.TextDecorations = TextDecorations.Strikethrough; tutar.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush"); }
            satirlar.Add(new object[]
            {
                Ui.Dikey(2, Ui.Baglanti(s.Metin("ad_soyad"), () => Gezgin.Ac("sakin", sid)),
                    Ui.Yazi(s.Bos("bakanlik_karar_no") ? "karar no yok" : s.Metin("bakanlik_karar_no"), true, 11.5, k: true)),
                r.Toplam.ToString(Inv),
                r.Bulundugu.ToString(Inv),
                r.YilIci <= 0 ? r.Izin.ToString(Inv)
                    : Ui.Dikey(1, Ui.Yazi(r.Izin.ToString(Inv), k: true), Ui.Yazi("yıl içi " + r.YilIci, true, 11, k: true)),
                r.Hastane.ToString(Inv),
                Ui.Kalin(r.Odenebilir.ToString(Inv)),
                Tr.ParaBicim(r.Gunluk, "₺"),
                tutar,
                uyarilar.Count > 0 ? CbArayuz.Dugmeler(uyarilar) : Ui.Rozet("Hatasız", "yesil", true),
            });
        }
        var ozet = Ui.Izgara(new[]
        {
            Ui.Istatistik("Bakanlık ödemeli sakin", satirlar.Count.ToString(Tr.Kultur), "kullanicilar", "mavi"),
            Ui.Istatistik("Hatalı satır", hatali.ToString(Tr.Kultur), "uyari", hatali > 0 ? "kirmizi" : "yesil", hatali > 0 ? "Dökümden çıkarılır" : null),
            Ui.Istatistik("Hak ediş (KDV hariç)", Tr.ParaBicim(toplam, "₺"), "para", "yesil",
                "Aylık " + Tr.ParaBicim(app.SektorAyarOndalik("bakanlik_aylik_bakim_ucreti", 38000m), "₺") + " / " + Cb.Bolen(app, a)),
        }, 3);

        UIElement? tahakkukAksiyon = null;
        // If an entitlement already exists, the button opens it. A create button is offered only
        // when there are rows and the user may write accruals.
        if (mevcutHakedis is not null)
        {
            var hid = mevcutHakedis.Id;
            tahakkukAksiyon = Ui.Buton(mevcutHakedis.Metin("belge_no") + " (" + app.Goster("tahakkuk", "durum", mevcutHakedis.Metin("durum")) + ")",
                "ikincil", "fis", () => Gezgin.Ac("tahakkuk", hid));
        }
        else if (satirlar.Count > 0 && app.Kimlik.Izin("tahakkuk", "yaz"))
            tahakkukAksiyon = Ui.Buton("Hak ediş taslağı oluştur", "ana", "fis", delegate
            {
                long id = 0;
                if (CbArayuz.Dene(app, () =>
                {
                    // The existing entitlement is queried again at click time, so one created
                    // since the page was drawn stops the action with a message.
                    var mevcut = app.Listele("tahakkuk", new()
                    {
                        ["tur"] = "bakanlik_hakedis",
                        ["donem"] = ay,
                        ["durum !="] = "iptal",
                    }, "id ASC", 1).FirstOrDefault();
                    if (mevcut is not null) throw new Hata(ay + " dönemi için hak ediş zaten var (" + mevcut.Metin("belge_no") + ").");
                    var kalemler = new List<Kayit>();
                    foreach (var s in bakanlikSakin)
                    {
                        var r = HakedisSatir(app, s, a, bb);
                        // Only rows with days and no errors become lines. Rows with warnings are
                        // included.
                        if (r.Toplam > 0 && r.Hatalar.Count == 0) kalemler.Add(HakedisKalemi(r, donemAdi));
                    }
                    // If every row has errors, Hata is thrown and no empty entitlement is saved.
                    if (kalemler.Count == 0) throw new Hata("Hak edişe girecek hatasız sakin satırı yok.");
                    id = app.Kaydet("tahakkuk", new Kayit
                    {
                        ["tur"] = "bakanlik_hakedis",
                        ["donem_bas"] = a,
                        ["donem_bit"] = bb,
                        ["duzenleme_tarihi"] = Tr.Bugun(),
                        ["kdv_orani"] = app.SektorAyarOndalik("hakedis_kdv_orani", 10m),
                        ["durum"] = "taslak",
                        ["aciklama"] = donemAdi + " bakanlık bakım ücreti hak edişi (" + kalemler.Count + " sakin)",
                    }, null, kalemler, KaydetSecenek.SessizSecenek);
                    app.Bildir("basari", "Hak ediş taslağı oluşturuldu. Uyarılı satırları kontrol edip yönetici onayına sunun.");
                }))
                {
                    // The new record is opened using the id set inside the action. On the failure
                    // path the page is only refreshed.
                    KayitIslemleri.Duyur("tahakkuk");
                    Gezgin.Ac("tahakkuk", id);
                }
                else b.Yenile();
            });

        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Sakin / karar no", false, "1.4*", 150),
            new TabloSutunu("Toplam", true, "Auto"),
            new TabloSutunu("Kurumda", true, "Auto"),
            new TabloSutunu("İzin", true, "Auto"),
            new TabloSutunu("Hastane", true, "Auto"),
            new TabloSutunu("Ödenebilir", true, "Auto"),
            new TabloSutunu("Günlük", true, "Auto"),
            new TabloSutunu("Tutar", true, "Auto"),
            new TabloSutunu("Kontrol", false, "2*", 200),
        }, satirlar, altBilgi: new object?[] { Ui.Kalin("Toplam"), null, null, null, null, null, null, Ui.Kalin(Tr.ParaBicim(toplam, "₺")), null },
        bos: "Bu dönemde bakanlık ödemeli sakin yok.");

        // esik is used only in the hint text.
        var esik = app.SektorAyarTam("yillik_izin_limiti_gun", 60);
        return Ui.Dikey(16,
            ozet,
            Ui.Kart(tablo, "Bakanlık hak ediş dökümü — " + donemAdi, tahakkukAksiyon),
            Ui.Ipucu("Ödenebilir gün = kurumda geçen gün + yıllık " + esik + " gün sınırına kadar izin + ayda "
                + app.SektorAyarTam("hastane_odenen_gun", 30) + " güne kadar hastane. Karar tarihinden önceki ve ayrılıştan sonraki günler sayılmaz"
                + (app.SektorAyarTam("ayrilis_gunu_dahil", 0) != 0 ? "" : " (ayrılış günü hariç)")
                + ". Tam ayda aylık ücretin tamamı yazılır. Kırmızı (hata) satırlar dökümden çıkarılır; sarı uyarılar yönetici kontrolüyle onaylanır. Parametreler örnektir; il müdürlüğü uygulamasıyla teyit edin. Bakanlık sistemine giriş elle yapılır, CSV döküm bunun için hazırlanır."));
    }

    /// <summary>
    /// Sayi2 rounds to two places, formats with a dot and then swaps in a comma, with no thousands
    /// separator. For example, 1234.5 becomes "1234,50".
    /// </summary>
    private static string Sayi2(decimal x) => Cb.Yuvarla(x, 2).ToString("0.00", Inv).Replace('.', ',');

    /// <summary>
    /// Every resident with days in the period is exported, including rows with errors that the
    /// draft leaves out. Errors and warnings are joined with "; ".
    /// </summary>
    private static void HakedisDokumu(Uygulama app, List<Kayit> bakanlikSakin, string a, string bb, string ay)
    {
        string[] sutunlar = { "Dönem", "Sakin", "TC kimlik no", "Karar no", "Karar tarihi", "Hizmet", "Toplam gün", "Kurumda", "İzin", "Hastane", "Ödenen izin", "Ödenen hastane", "Ödenebilir gün", "Günlük ücret", "Tutar", "Hata / uyarı" };
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var s in bakanlikSakin)
        {
            var r = HakedisSatir(app, s, a, bb);
            if (r.Toplam <= 0) continue;
            satirlar.Add(new object?[]
            {
                ay, s.Metin("ad_soyad"), s.Metin("tckn"), s.Metin("bakanlik_karar_no"), Tr.TarihBicim(s["bakanlik_karar_tarihi"]),
                app.Goster("sakin", "hizmet_turu", s.Metin("hizmet_turu")), r.Toplam, r.Bulundugu, r.Izin, r.Hastane,
                r.OdIzin, r.OdHastane, r.Odenebilir, Sayi2(r.Gunluk), Sayi2(r.Tutar), string.Join("; ", r.Hatalar.Concat(r.Uyarilar)),
            });
        }
        DisaAktar.Tablo(app, "hakedis-dokumu-" + ay, "Hak ediş dökümü", sutunlar, satirlar);
    }

    /// <summary>
    /// Every accrual of the month with status Onayli is exported in document-number order, whatever
    /// its type.
    /// </summary>
    private static void FaturaAktarim(Uygulama app, string ay, string donemAdi)
    {
        string[] sutunlar = { "Belge no", "Tür", "Dönem", "Düzenleme tarihi", "Vade", "Alıcı", "TCKN / VKN", "Adres", "E-posta", "Sakin", "Açıklama", "Matrah", "KDV oranı", "KDV", "Genel toplam" };
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var f in app.Listele("tahakkuk", new() { ["donem"] = ay, ["durum"] = Onayli }, "belge_no ASC"))
        {
            // The recipient comes from the linked relative when one is set. Otherwise the
            // institution name is used and the ID number, address and e-mail columns are left
            // empty.
            var yakin = f.Bos("muhatap_yakin_id") ? null : app.Bul("yakin", f.Tam("muhatap_yakin_id"));
            satirlar.Add(new object?[]
            {
                f.Metin("belge_no"), app.Goster("tahakkuk", "tur", f.Metin("tur")), f.Metin("donem"), Tr.TarihBicim(f["duzenleme_tarihi"]), Tr.TarihBicim(f["vade_tarihi"]),
                yakin?.Metin("ad_soyad") ?? f.Metin("muhatap_kurum"), yakin?.Metin("tckn") ?? "", yakin?.Metin("adres") ?? "", yakin?.Metin("eposta") ?? "",
                f.Bos("sakin_id") ? "" : app.GorunumAdi("sakin", f.Tam("sakin_id")),
                (f.Metin("tur") == "bakanlik_hakedis" ? "Bakım hizmeti hak edişi " : "Bakım hizmet bedeli ") + donemAdi,
                Sayi2(f.Ondalik("matrah")), Tr.SayiKisa(f.Ondalik("kdv_orani"), 4), Sayi2(f.Ondalik("kdv_tutari")), Sayi2(f.Ondalik("genel_toplam")),
            });
        }
        DisaAktar.Tablo(app, "fatura-aktarim-" + ay, "e-Fatura aktarım", sutunlar, satirlar);
    }
}
