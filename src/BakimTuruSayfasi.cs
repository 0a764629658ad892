/*
 * Builds the tablet round screen and saves what is entered on it. Ciz loads active residents,
 * filters them by the "blok" page parameter and orders them by bed code. It then gives each
 * resident warning badges, a row colour and one row of inline inputs, held in a SatirGirdisi.
 * Unread devir_notu records from the last day keep the form disabled until the confirm button
 * marks them read and redraws the page. The save button passes every SatirGirdisi to Kaydet, which
 * splits each row into separate bakim_kaydi records by tur, stamps them all with one time, shift
 * and tablet staff id, and collects per-record failures instead of stopping.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace BrameLor;

/// <summary>
/// Tablet: bakıcının "bugünkü tur" ekranı. Blok filtresi + kurumdaki TÜM aktif sakinler için satır satır
/// vital/öğün/sıvı/pozisyon/bez/not girdileri; kaydedilenler `tur` türüne göre ayrı bakım kayıtlarına bölünür.
/// Okunmamış devir notları onaylanmadan tur formu kapalı kalır.
/// </summary>
public static class BakimTuruSayfasi
{
    /// <summary>Bir sakinin turdaki girdileri (boş bırakılan hücreler kaydedilmez).</summary>
    private sealed class SatirGirdisi
    {
        public required long SakinId { get; init; }
        public required string Ad { get; init; }
        /// <summary>
        /// Kaydet reads the keys sistolik, diastolik, nabiz, ates, spo2, kan_sekeri and sivi_ml
        /// straight from this dictionary, so every row must fill all seven keys or saving throws.
        /// </summary>
        public Dictionary<string, SayiAlani> Sayilar { get; } = new();
        public required SecimAlani Ogun { get; init; }
        public required SecimAlani Pozisyon { get; init; }
        public required SecimAlani Bez { get; init; }
        public required MetinAlani Not { get; init; }
    }

    /// <summary>
    /// Rebuilds the whole screen on each call; every b.Yenile goes back through here, so input
    /// values never survive a save or a block change.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var blokAdi = Cb.M(b.Al("blok", ""));
        var simdi = Saat.Simdi;
        var saat = simdi.Hour;
        // Hour 8–15 gives sabah, 16–23 aksam and 0–7 gece; for example 16:30 is aksam.
        var vardiya = saat >= 8 && saat < 16 ? "sabah" : saat >= 16 ? "aksam" : "gece";
        // Night hours fall under kahvalti because the first test is only hour < 10: 03:00 gives
        // kahvalti, 14:00 ogle, 16:00 ara, and 17:00 or later aksam.
        string ogunSaat = saat < 10 ? "kahvalti" : saat < 15 ? "ogle" : saat < 17 ? "ara" : "aksam";
        // Keyed by bed Id for lookups; ToDictionary throws if two beds share an Id.
        var yatakSozluk = app.Listele("yatak", new Kosul(), "kod ASC").ToDictionary(y => y.Id);
        var sakinler = new List<(Kayit Sakin, Kayit? Yatak)>();
        foreach (var sakin in app.Listele("sakin", new Kosul { ["durum"] = "aktif" }, "ad_soyad ASC"))
        {
            // A resident whose yatak_id matches no bed gets a null Yatak and is later shown as
            // without a bed.
            var yatak = yatakSozluk.GetValueOrDefault(sakin.Tam("yatak_id"));
            // With a block filter set, residents without a bed compare as "" and drop out; an
            // empty filter keeps everyone.
            if (blokAdi.Length > 0 && (yatak?.Metin("blok") ?? "") != blokAdi) continue;
            sakinler.Add((sakin, yatak));
        }
        // Bedless residents sort under the key "zz". OrderBy is stable, so residents with equal
        // bed codes keep the ad_soyad order from the query.
        sakinler = sakinler.OrderBy(x => x.Yatak?.Metin("kod") ?? "zz", StringComparer.Ordinal).ToList();
        // Used to keep only the devir notes for residents shown on this screen; notes with no
        // sakin_id are always kept.
        var sakinIdler = sakinler.Select(x => x.Sakin.Id).ToHashSet();

        // Okunmamış devir notları — bakıcı onaylamadan tur girişi açılmaz
        var okunmamis = app.Listele("bakim_kaydi",
                new Kosul { ["tur"] = "devir_notu", ["okundu"] = 0, ["zaman >="] = Cb.Zaman(simdi.AddDays(-1)) }, "zaman ASC")
            .Where(n => n.Bos("sakin_id") || sakinIdler.Contains(n.Tam("sakin_id"))).ToList();

        var kok = Ui.Dikey(16, CbArayuz.TabletKutu(app, b));

        // Blok seçimi (sayfa parametrelerinde tutulur)
        var blokSecim = Ui.Secim("Blok", CbArayuz.Bloklar(yatakSozluk.Values),
            blokAdi.Length > 0 ? blokAdi : null, "Tüm bloklar");
        blokSecim.Width = 170;
        // Writing the choice into Parametreler before Yenile lets the next Ciz call read it back
        // as blokAdi.
        blokSecim.Degisti += (_, _) => { b.Parametreler["blok"] = blokSecim.SeciliDeger; b.Yenile(); };
        var ogunEtiket = Ui.ZenginYazi("Vardiya: ", (app.Goster("bakim_kaydi", "vardiya", vardiya), true));
        ogunEtiket.VerticalAlignment = VerticalAlignment.Center;
        ogunEtiket.Margin = new Thickness(0, 0, 0, 8);
        kok.Children.Add(Ui.Kart(Ui.Yatay(16, blokSecim, ogunEtiket), padding: new Thickness(16, 12, 16, 12)));

        if (okunmamis.Count > 0)
        {
            // Each note becomes a row of time, resident, note text and writer; a note without
            // sakin_id shows as a general note and a missing writer as an empty cell.
            var satirlar = okunmamis.Select(n => new object[]
            {
                Tr.TarihSaatBicim(n["zaman"]),
                n.Bos("sakin_id") ? "Genel" : app.GorunumAdi("sakin", n.Tam("sakin_id")),
                Ui.Yazi(n.Metin("aciklama"), false, 13, false, true),
                n.Bos("kaydeden_id") ? "" : app.GorunumAdi("personel", n.Tam("kaydeden_id")),
            }).ToList();
            var tablo = Ui.Tablo(new[] { new TabloSutunu("Zaman"), new TabloSutunu("Sakin"), new TabloSutunu("Not", Genislik: "3*", Sarar: true), new TabloSutunu("Yazan") },
                satirlar, bosMesaj: "Kayıt bulunamadı.");
            var onayla = Ui.Buton("Okudum, tura geç", "ana", "onay", () =>
            {
                // Duyur runs only when CbArayuz.Dene reports success, while Yenile runs either
                // way, so the list is reloaded even after a failure.
                if (CbArayuz.Dene(app, () =>
                {
                    // Without a tablet staff login this throws before any note is marked read.
                    var personel = Cb.TabletPersonel(app) ?? throw new Hata("Önce PIN ile tablette oturum açın; kayıtlar uygulayan personelin adına düşer.");
                    // Marks only the notes captured when the page was drawn; a note added after
                    // that stays unread and will block the next redraw.
                    foreach (var n in okunmamis)
                        app.Kaydet("bakim_kaydi", new Kayit { ["okundu"] = 1, ["okuyan_id"] = personel.Id }, n.Id, secenek: KaydetSecenek.SessizSecenek);
                    app.Bildir("basari", $"{okunmamis.Count} devir notu okundu olarak işaretlendi.");
                })) KayitIslemleri.Duyur("bakim_kaydi");
                b.Yenile();
            });
            kok.Children.Add(Ui.Kart(tablo, $"Okunmamış devir notları ({okunmamis.Count})", onayla));
        }

        // The position interval is at least one hour: a setting of 0.5 becomes 1, and the default
        // is 2.
        var aralik = Math.Max(1m, app.SektorAyarOndalik("pozisyon_saat", 2m));
        var minSiviMl = app.SektorAyarTam("min_sivi_ml", 1500);
        var bugun = Tr.Bugun();
        (string Deger, string Etiket)[] ogunOlcek =
            [("tamami", "Tamamı"), ("yarisi", "Yarısı"), ("az", "Az"), ("yemedi", "Yemedi")];
        (string Deger, string Etiket)[] pozisyonOlcek =
            [("sirt", "Sırt"), ("sag_yan", "Sağ yan"), ("sol_yan", "Sol yan"), ("oturur", "Oturur"), ("ayakta", "Yürüdü")];
        (string Deger, string Etiket)[] bezOlcek =
            [("kuru", "Kuru"), ("idrar", "İdrar"), ("gaita", "Gaita"), ("idrar_gaita", "İdrar+gaita"), ("tuvalet", "Tuvalet")];

        // These three lists are filled in step, one entry per resident, so index i lines up across
        // them; satirRenkKural depends on that.
        var girdiler = new List<SatirGirdisi>();
        var satirRenk = new List<string?>();
        var satirlar2 = new List<object[]>();
        foreach (var (sakin, yatak) in sakinler)
        {
            var sakinId = sakin.Id;
            // The latest vital record drives both the red row test and the vital summary cell.
            var son = Cb.SonVital(app, sakinId);
            var uyar = new List<UIElement>();
            var uyariVar = false;
            // son 12 saatte kritik vital — tüm satırı kırmızı vurgula
            var kritik = son != null && son.Metin("uyari_seviyesi") == "kritik" && Cb.ZamanCoz(son["zaman"]) > simdi.AddHours(-12);
            if (sakin.Bool("pozisyon_takibi"))
            {
                // Takes the latest position record of any date for this resident; null or empty
                // means none exists.
                var son2 = app.Db.DegerMetin("SELECT MAX(`zaman`) FROM `bakim_kaydi` WHERE `sakin_id` = ? AND `tur` = 'pozisyon'", sakinId);
                // Late when there is no record or last time plus the interval is before now. With
                // an interval of 2, a 10:00 record is late at 12:01.
                var gec = string.IsNullOrEmpty(son2) || Cb.ZamanCoz(son2).AddHours((double)aralik) < simdi;
                uyariVar |= gec;
                uyar.Add(Ui.Rozet("Pozisyon: " + (string.IsNullOrEmpty(son2) ? "kayıt yok" : Cb.SaatKismi(son2)), gec ? "turuncu" : "yesil"));
            }
            if (sakin.Bool("sivi_takibi"))
            {
                // Sums only today's sivi_alim records, counting from midnight of Tr.Bugun().
                var alinan = app.Db.DegerTam("SELECT COALESCE(SUM(`sivi_ml`),0) FROM `bakim_kaydi` WHERE `sakin_id` = ? AND `tur` = 'sivi_alim' AND `zaman` >= ?",
                    sakinId, bugun + " 00:00:00");
                // Only checked from 14:00 on. With the default 1500 the threshold is 900 ml, so
                // 800 ml at 15:00 turns the badge orange and the row yellow.
                var geri = saat >= 14 && alinan < minSiviMl * 0.6m;
                uyariVar |= geri;
                uyar.Add(Ui.Rozet($"Sıvı {alinan}/{minSiviMl} ml", geri ? "turuncu" : "turkuaz"));
            }
            // Risk badges and the due-assessment badge add warnings but never change the row
            // colour.
            if (sakin.Metin("dusme_riski") is "yuksek" or "cok_yuksek") uyar.Add(Ui.Rozet("Düşme riski", "kirmizi"));
            if (sakin.Metin("basi_yarasi_riski") is "yuksek" or "cok_yuksek") uyar.Add(Ui.Rozet("Bası yarası riski", "kirmizi"));
            // Counts current assessments whose next date is today or earlier.
            var gecikenVade = app.Say("degerlendirme", new Kosul { ["sakin_id"] = sakinId, ["guncel"] = 1, ["sonraki_tarih <="] = bugun });
            if (gecikenVade > 0) uyar.Add(Ui.Rozet($"{gecikenVade} değerlendirme vadesi geldi", "sari"));
            // Red for a critical vital in the last 12 hours wins over yellow; otherwise the row
            // keeps the default colour.
            satirRenk.Add(kritik ? "kirmizi" : uyariVar ? "sari" : null);

            var sakinHucre = Ui.Dikey(2,
                Ui.Baglanti(sakin.Metin("ad_soyad"), () => Gezgin.Ac("sakin", sakinId)),
                Ui.Yazi((yatak?.Metin("kod") ?? "Gündüzlü") + " · " + (sakin.Bos("bakim_duzeyi") ? "Düzey yok" : app.Goster("sakin", "bakim_duzeyi", sakin.Metin("bakim_duzeyi"))), true, 11.5, false, false));
            var vitalHucre = Ui.Dikey(3);
            if (son != null)
            {
                var vitalYazi = Ui.Yazi(Cb.VitalOzet(son) + "\n" + Tr.TarihSaatBicim(son["zaman"]), false, 11.5, false, true);
                // Any uyari_seviyesi other than "yok" colours the summary, including an empty
                // value.
                if (son.Metin("uyari_seviyesi") != "yok") vitalYazi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                vitalHucre.Children.Add(vitalYazi);
            }
            else vitalHucre.Children.Add(Ui.Yazi("—", true, 11.5, false, true));
            if (uyar.Count > 0) vitalHucre.Children.Add(CbArayuz.Dugmeler(uyar));

            var girdi = new SatirGirdisi
            {
                SakinId = sakinId, Ad = sakin.Metin("ad_soyad"),
                Ogun = Asama(ogunOlcek), Pozisyon = Asama(pozisyonOlcek), Bez = Asama(bezOlcek, 100),
                Not = Ui.Metin(null, null, "Devir notu"),
            };
            girdi.Not.Width = 170;
            girdi.Sayilar["sistolik"] = Sayi("Sistolik");
            girdi.Sayilar["diastolik"] = Sayi("Diastolik");
            girdi.Sayilar["nabiz"] = Sayi("Nabız");
            girdi.Sayilar["ates"] = Sayi("Ateş", 1);
            girdi.Sayilar["spo2"] = Sayi("SpO2");
            girdi.Sayilar["kan_sekeri"] = Sayi("Kan şekeri");
            // sivi_ml shares the dictionary but has its own column, and Kaydet keeps it out of the
            // vital record.
            girdi.Sayilar["sivi_ml"] = Sayi("Sıvı (ml)", 0, 70);
            girdiler.Add(girdi);

            // Cell order must match the twelve columns of tablo2; the TA column holds systolic and
            // diastolic side by side.
            satirlar2.Add(new object[]
            {
                sakinHucre,
                vitalHucre,
                Ui.Yatay(4, girdi.Sayilar["sistolik"], girdi.Sayilar["diastolik"]),
                girdi.Sayilar["nabiz"], girdi.Sayilar["ates"], girdi.Sayilar["spo2"], girdi.Sayilar["kan_sekeri"],
                girdi.Ogun, girdi.Sayilar["sivi_ml"], girdi.Pozisyon, girdi.Bez, girdi.Not,
            });
        }
        var tablo2 = Ui.Tablo(new[] { new TabloSutunu("Sakin", false, "Auto", 150, false), new TabloSutunu("Son vital / takip", false, "*", 250, true), new TabloSutunu("TA"), new TabloSutunu("Nabız"), new TabloSutunu("Ateş"), new TabloSutunu("SpO2"), new TabloSutunu("KŞ"), new TabloSutunu($"Öğün ({app.Goster("bakim_kaydi", "ogun", ogunSaat)})"), new TabloSutunu("Sıvı"), new TabloSutunu("Pozisyon"), new TabloSutunu("Bez"), new TabloSutunu("Not") },
            satirlar2, bosMesaj: "Seçili blokta kurumda sakin yok.", satirRenkKural: i => satirRenk[i], bicimle: true);
        var genelNot = Ui.UzunMetin("Genel devir notu", ipucu: "Vardiyaya ait genel not (sakin dışı)");
        var kaydetButonu = Ui.Buton("Turu kaydet", "ana", "kaydet", () =>
        {
            if (CbArayuz.Dene(app, () => Kaydet(app, girdiler, Cb.M(genelNot.Deger), vardiya, ogunSaat)))
                KayitIslemleri.Duyur("bakim_kaydi");
            b.Yenile();
        });
        kaydetButonu.HorizontalAlignment = HorizontalAlignment.Left;
        var form = Ui.Dikey(14, tablo2, Ui.Dikey(12, genelNot, kaydetButonu));
        // The form is drawn but disabled while unread notes exist; confirming them and redrawing
        // enables it.
        form.IsEnabled = okunmamis.Count == 0;
        if (okunmamis.Count > 0) kok.Children.Add(Ui.Uyari("Tura geçmeden önce okunmamış devir notlarını okuyup onaylayın.", "uyari"));
        kok.Children.Add(Ui.Kart(form, "Bakım turu"));
        kok.Children.Add(Ui.Ipucu($"Boş bırakılan hücreler kaydedilmez. Kırmızı satır: son 12 saatte kritik vital. Sarı: pozisyon değişimi {Tr.SayiKisa(aralik, 4)} saati geçti ya da sıvı alımı günlük hedefin gerisinde. Vital eşikleri: sistolik ≥180 / ≤90, nabız <50 / >120, ateş ≥39, SpO2 kişiye özel alt eşik, kan şekeri <70 / >300 kritiktir."));
        return kok;
    }

    /// <summary>
    /// Turns the inputs into bakim_kaydi records and reports the outcome; throws only when no
    /// tablet staff is logged in or saving the general note fails.
    /// </summary>
    private static void Kaydet(Uygulama app, List<SatirGirdisi> girdiler, string genelNot, string vardiya, string ogunSaat)
    {
        var personel = Cb.TabletPersonel(app) ?? throw new Hata("Önce PIN ile tablette oturum açın; kayıtlar uygulayan personelin adına düşer.");
        var sorunlar = new List<string>();
        var sayi = 0;
        // One timestamp for the whole round, so every record from one save shares the same zaman.
        var zaman = Tr.Simdi();
        // Adds time, shift and staff id to the given record and returns that same instance.
        Kayit Taban(Kayit k) { k["zaman"] = zaman; k["vardiya"] = vardiya; k["kaydeden_id"] = personel.Id; return k; }
        foreach (var g in girdiler)
        {
            var kayitlar = new List<Kayit>();
            // Vital satırı (birden çok vital tek `vital` kaydına düşer)
            var vital = new Kayit();
            foreach (var alan in new[] { "sistolik", "diastolik", "nabiz", "ates", "spo2", "kan_sekeri" })
            {
                var d = g.Sayilar[alan].Deger;
                // Temperature keeps its decimals; the other values round half away from zero, so
                // 72.5 becomes 73.
                if (d != null) vital[alan] = alan == "ates" ? d.Value : (decimal)(long)Math.Round(d.Value, MidpointRounding.AwayFromZero);
            }
            if (vital.Count > 0)
            {
                // The kan_sekeri type is used only when blood sugar is the sole value; blood sugar
                // with a pulse becomes one vital record.
                var k = new Kayit { ["tur"] = vital.Count == 1 && vital.ContainsKey("kan_sekeri") ? "kan_sekeri" : "vital" };
                foreach (var kv in vital) k[kv.Key] = kv.Value;
                kayitlar.Add(k);
            }
            if (Cb.M(g.Ogun.SeciliDeger).Length > 0)
                kayitlar.Add(new Kayit { ["tur"] = "ogun", ["ogun"] = ogunSaat, ["yeme_orani"] = Cb.M(g.Ogun.SeciliDeger) });
            // Zero or empty fluid is skipped; the long cast drops decimals, so 250.7 is saved as
            // 250.
            if (g.Sayilar["sivi_ml"].Deger is { } sivi && sivi > 0)
                kayitlar.Add(new Kayit { ["tur"] = "sivi_alim", ["sivi_ml"] = (long)sivi });
            if (Cb.M(g.Pozisyon.SeciliDeger).Length > 0)
                kayitlar.Add(new Kayit { ["tur"] = "pozisyon", ["pozisyon"] = Cb.M(g.Pozisyon.SeciliDeger) });
            if (Cb.M(g.Bez.SeciliDeger).Length > 0)
                kayitlar.Add(new Kayit { ["tur"] = "bez_tuvalet", ["bez_durum"] = Cb.M(g.Bez.SeciliDeger) });
            if (Cb.M(g.Not.Deger).Length > 0)
                kayitlar.Add(new Kayit { ["tur"] = "devir_notu", ["aciklama"] = Cb.M(g.Not.Deger) });
            foreach (var girilecek in kayitlar)
            {
                // Each record has its own try, so a validation error on one record neither undoes
                // nor blocks the others.
                try
                {
                    var kayit = Taban(girilecek);
                    kayit["sakin_id"] = g.SakinId;
                    var id = app.Kaydet("bakim_kaydi", kayit, secenek: KaydetSecenek.SessizSecenek);
                    sayi++;
                    // The saved record is read back because uyari_seviyesi and uyari_metni are
                    // never set here but are checked on the stored row.
                    var guncel = app.Bul("bakim_kaydi", id);
                    if (guncel?.Metin("uyari_seviyesi") == "kritik") app.Bildir("hata", $"{g.Ad}: KRİTİK değer — {guncel.Metin("uyari_metni")}. Vardiya hemşiresine hemen haber verin; 30 dk sonra kontrol ölçümü yapın.");
                    else if (guncel?.Metin("uyari_seviyesi") == "uyari") app.Bildir("uyari", $"{g.Ad}: {guncel.Metin("uyari_metni")}");
                }
                catch (DogrulamaHatasi ex) { sorunlar.Add($"{g.Ad}: {string.Join(" ", ex.Hatalar.Values)}"); }
                catch (Hata ex) { sorunlar.Add($"{g.Ad}: {ex.Message}"); }
            }
        }
        // The general note is saved without sakin_id and outside any try, so a failure here goes
        // to CbArayuz.Dene after the resident records are already saved.
        if (genelNot.Length > 0)
        {
            app.Kaydet("bakim_kaydi", Taban(new Kayit { ["tur"] = "devir_notu", ["aciklama"] = genelNot }), secenek: KaydetSecenek.SessizSecenek);
            sayi++;
        }
        if (sorunlar.Count > 0) app.Bildir("hata", string.Join(" · ", sorunlar));
        // Reports "nothing to save" when no record was created, including when every attempt
        // failed.
        app.Bildir(sayi > 0 ? "basari" : "bilgi", sayi > 0 ? $"{sayi} bakım kaydı oluşturuldu ({personel.Metin("ad_soyad")})." : "Kaydedilecek giriş yok.");
    }

    // --- Tablet satır-içi giriş hücreleri ---
    internal static SecimAlani Asama((string Deger, string Etiket)[] secenekler, double genislik = 96)
    {
        // No initial selection; the "—" placeholder means an empty choice, which Kaydet skips.
        var alan = Ui.Secim(null, secenekler.Select(s => new SecimOgesi(s.Deger, s.Etiket)), null, "—");
        alan.Width = genislik;
        return alan;
    }

    /// <summary>Satır içi tekil sayı girişi; ipucu araç ipucu olarak gösterilir, sabit basamak kapalıdır.</summary>
    internal static SayiAlani Sayi(string ipucu, int basamak = 0, double genislik = 62)
    {
        var alan = Ui.Sayi(null, null, basamak);
        alan.SabitBasamak = false;
        alan.Width = genislik;
        alan.ToolTip = ipucu;
        return alan;
    }
}
