/*
 * Exercises document tracking, end-of-period accruals, the follow-up list and audit checklist,
 * printed PDF documents and CSV export against a temporary database opened through Ortam. Each
 * test builds its own Ortam, with or without demo data, saves records through Kaydet and checks
 * the values, lists or errors that come back. Before exporting, the PDF tests point
 * DisaAktar.Klasor at a folder beside the database file, then read the produced file back through
 * PdfPig with PdfMetni. The CSV test sets its own folder the same way and reads the file back as
 * UTF-8.
 */
using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;

namespace BrameLor.Tests;

/// <summary>Belge takibi, dönem sonu hesapları, pano verisi, basılı belgeler ve dışa aktarım.</summary>
public class DonemBelgeTestleri
{
    [Fact]
    public void BelgeDurumuVeYenilenenBelge()
    {
        // An expiry date of yesterday gives suresi_doldu, 10 days ahead gives yaklasan and 60 days
        // ahead gives gecerli, so the near-expiry window ends somewhere between those two offsets.
        Assert.Equal("suresi_doldu", Cb.BelgeDurum(new Kayit { ["gecerlilik_bitis"] = Ortam.Gun(-1) }));
        Assert.Equal("yaklasan", Cb.BelgeDurum(new Kayit { ["gecerlilik_bitis"] = Ortam.Gun(10) }));
        Assert.Equal("gecerli", Cb.BelgeDurum(new Kayit { ["gecerlilik_bitis"] = Ortam.Gun(60) }));
        // With zorunlu set and neither a date nor belge_no the status is eksik, and adding only
        // belge_no is enough to make it gecerli.
        Assert.Equal("eksik", Cb.BelgeDurum(new Kayit { ["zorunlu"] = 1 }));
        Assert.Equal("gecerli", Cb.BelgeDurum(new Kayit { ["zorunlu"] = 1, ["belge_no"] = "12" }));

        using var o = new Ortam(demo: false);
        var app = o.App;
        // The baslik is filled in on save from belge_turu, ending in the '— Kurum' suffix asserted
        // below.
        var eski = app.Kaydet("belge_takip", new Kayit { ["belge_turu"] = "yangin_uygunluk", ["gecerlilik_bitis"] = Ortam.Gun(400) });
        Assert.Equal("Yangın uygunluk raporu — Kurum", app.Bul("belge_takip", eski)!.Metin("baslik"));
        var yeni = app.Kaydet("belge_takip", new Kayit { ["belge_turu"] = "yangin_uygunluk", ["gecerlilik_bitis"] = Ortam.Gun(800) });
        // Saving a second record of the same belge_turu marks the earlier one yenilendi = 1, while
        // the new one stays 0.
        Assert.Equal((1, 0), ((int)app.Bul("belge_takip", eski)!.Tam("yenilendi"), (int)app.Bul("belge_takip", yeni)!.Tam("yenilendi")));
        // A health report owned by a resident but saved without one is rejected with a message
        // mentioning Sakin.
        Assert.Contains("Sakin", Ortam.Hatasi(() => app.Kaydet("belge_takip", new Kayit { ["belge_turu"] = "sakin_saglik_raporu", ["sahip_turu"] = "sakin" })));
    }

    [Fact]
    public void AileTahakkukuHakEdisVeDonemKilidi()
    {
        using var o = new Ortam();
        var app = o.App;
        // Works on the calendar month three months back, so the period is already over; bas and
        // son are its first and last days.
        var (bas, son) = Cb.AySinir(Saat.Bugun.AddMonths(-3).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
        var yatak = app.Kaydet("yatak", new Kayit { ["blok"] = "T", ["oda_no"] = "9", ["ucret_farki"] = 3000 });
        // Admission 40 days before the month starts covers the whole month, which is why Tam and
        // TamAy hold below.
        var aile = o.KurumdaSakin("Test Aile", Cb.Ekle(bas, -40));
        app.Kaydet("sakin", new Kayit { ["aylik_ucret"] = 30000, ["yatak_id"] = yatak }, aile);
        var satir = Cb.AileTahakkukSatir(app, app.Bul("sakin", aile)!, bas, son)!;
        Assert.True(satir.Tam);
        Assert.Equal(new[] { "aylik_bakim", "oda_farki" }, satir.Kalemler.Select(k => k.Metin("hizmet")));
        // The 30000 monthly fee plus the bed's 3000 ucret_farki gives the asserted 33000, with one
        // line each for aylik_bakim and oda_farki.
        Assert.Equal(33000m, satir.Toplam);

        var bakanlik = o.KurumdaSakin("Test Bakanlık", Cb.Ekle(bas, -40), "bakanlik");
        app.Kaydet("sakin", new Kayit { ["bakanlik_karar_no"] = "K-1", ["bakanlik_karar_tarihi"] = Cb.Ekle(bas, -40) }, bakanlik);
        var hak = Cb.HakedisSatir(app, app.Bul("sakin", bakanlik)!, bas, son);
        Assert.True(hak.TamAy);
        Assert.Equal(38000m, hak.Tutar);
        Assert.Empty(hak.Hatalar);

        // Takes the lowest-id approved aile_aylik accrual from the demo data; its donem plus '-15'
        // is a day inside that locked period.
        var kilitli = app.Listele("tahakkuk", new Kosul { ["tur"] = "aile_aylik", ["durum"] = Cb.Onayli }, "id ASC", 1)[0];
        var gun = kilitli.Metin("donem") + "-15";
        Assert.True(Cb.DonemKilitli(app, gun));
        // The save into the locked period is attempted after the demo nurse account logs in.
        Assert.True(app.Kimlik.Giris("hemsire@demo.local", "Demo1234"));
        Assert.Contains("kilitli", Ortam.Hatasi(() => app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = kilitli.Tam("sakin_id"), ["tur"] = "izin", ["baslangic"] = gun, ["bitis"] = gun })));
    }

    [Fact]
    public void TakipListesiVeDenetimMaddeleri()
    {
        using var o = new Ortam();
        var app = o.App;
        // With this setting at zero, the test relies on today's 00:00 slot, which never gets an
        // administration, already being past.
        app.AyarYaz("sektor_ilac_kacirma_dk", 0);
        var sid = o.KurumdaSakin("Test Takip", Tr.Bugun());
        var order = app.Kaydet("ilac_order", new Kayit { ["sakin_id"] = sid, ["ilac_adi"] = "Test İlaç", ["siklik"] = "gunde_1", ["saatler"] = "23:59", ["baslangic"] = Tr.Bugun(), ["stok_miktar"] = 2, ["stok_kaynagi"] = "kurum_eczane" });
        app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = order, ["planlanan_zaman"] = Tr.Bugun() + " 00:00:00" });

        var liste = Cb.TakipListesi(app);
        var benim = liste.Where(x => x.Sakin == sid).ToList();
        Assert.Contains(benim, x => x.Konu == "İlaç" && x.Oncelik == 1);
        // A stock of 2 yields the priority-2 stock item, and having no assessment yields the
        // 'Kabul değerlendirmesi eksik' item.
        Assert.Contains(benim, x => x.Konu == "İlaç stoku" && x.Oncelik == 2);
        Assert.Contains(benim, x => x.Konu == "Değerlendirme" && x.Metin.StartsWith("Kabul değerlendirmesi eksik", StringComparison.Ordinal));
        Assert.All(liste, x => Assert.InRange(x.Oncelik, 1, 3));
        // Comparing with a stable sort by priority checks that the whole list is already ordered
        // from 1 to 3.
        Assert.Equal(liste.OrderBy(x => x.Oncelik).Select(x => x.Oncelik), liste.Select(x => x.Oncelik));

        var maddeler = Cb.DenetimMaddeleri(app);
        // The checklist has 11 items whose weights add up to exactly 100.
        Assert.Equal(11, maddeler.Count);
        Assert.Equal(100, maddeler.Sum(m => m.Agirlik));
    }

    static string PdfMetni(string yol)
    {
        // Joins the text of all pages and drops every space, so the assertions use space-free
        // expected strings and do not depend on how word gaps are extracted.
        using var pdf = PdfDocument.Open(yol);
        return string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "");
    }

    [Fact]
    public void HastaneSevkVeMakbuzPdfYazdirilir()
    {
        using var o = new Ortam();
        var app = o.App;
        DisaAktar.Klasor = Path.Combine(Path.GetDirectoryName(app.VeriYolu)!, "belgeler");
        // Picks the first active resident whose alerjiler is not null, so the sevk form has
        // allergy text to check.
        var sakin = app.Listele("sakin", new Kosul { ["durum"] = "aktif", ["alerjiler !="] = null }, "id ASC", 1)[0];
        var sevk = DisaAktar.Pdf(app, BelgeServisi.KayitBelgesi(app, "sakin", sakin.Id, "hastane-sevk"), "sevk");
        var metin = PdfMetni(sevk);
        Assert.Contains("Hastanesevkformu", metin);
        Assert.Contains(sakin.Metin("alerjiler").Replace(" ", ""), metin);
        // Producing the form writes exactly one goruntuleme row to islem_kaydi for that resident.
        Assert.Equal(1, app.Say("islem_kaydi", new Kosul { ["islem"] = "goruntuleme", ["kayit_id"] = sakin.Id }));

        var sid = o.KurumdaSakin("Test Makbuz", Ortam.Gun(-5));
        app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_yatirma", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["tutar"] = 1000 });
        var harcama = app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_harcama", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["tutar"] = 250.5m, ["aciklama"] = "Kuaför *çarşamba*" });
        var makbuz = PdfMetni(DisaAktar.Pdf(app, BelgeServisi.KayitBelgesi(app, "cari_hareket", harcama, "makbuz"), "makbuz"));
        // The amount 250.5 is expected written out in words as lira and kuruş, and the asterisks
        // in aciklama come through literally.
        Assert.Contains("ikiyüzelliliraellikuruş", makbuz);
        Assert.Contains("Kuaför*çarşamba*", makbuz);
        Assert.Contains("EMANETPARAHARCAMABELGESİ", makbuz);
        var yakin = app.Kaydet("yakin", new Kayit { ["sakin_id"] = sid, ["ad_soyad"] = "Test Yakın", ["yakinlik"] = "cocuk" });
        var iade = app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_iade", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["yakin_id"] = yakin, ["tutar"] = 500 });
        var iadeMakbuzu = PdfMetni(DisaAktar.Pdf(app, BelgeServisi.KayitBelgesi(app, "cari_hareket", iade, "makbuz"), "iade"));
        // Because the refund names a yakin_id, the receipt shows 'Teslim eden (kurum)' and has no
        // 'Ödeyen' line.
        Assert.Contains("Teslimeden(kurum)", iadeMakbuzu);
        Assert.DoesNotContain("Ödeyen", iadeMakbuzu);

        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "ayrilis", ["baslangic"] = Tr.Bugun(), ["ayrilis_nedeni"] = "aile_yanina" });
        // After the ayrilis movement, asking for this resident's sevk form must throw Hata.
        Ortam.Hatasi(() => BelgeServisi.KayitBelgesi(app, "sakin", sid, "hastane-sevk"));
    }

    [Fact]
    public void TabloCsvOlarakDisaAktarilir()
    {
        using var o = new Ortam(demo: false);
        DisaAktar.Klasor = Path.Combine(Path.GetDirectoryName(o.App.VeriYolu)!, "aktarim");
        // Columns are separated by ';', so the address containing ';' is quoted and the null cell
        // becomes empty, as the expected lines show.
        var yol = DisaAktar.Tablo(o.App, "fatura-aktarim-2026-11", "Fatura aktarımı", new[] { "Alıcı", "Adres", "Tutar" },
            new List<IReadOnlyList<object?>> { new object?[] { "Şükrü Çağlar", "Gül Sk.; No: 3", 1250 }, new object?[] { "İlknur Öz", null, 10 } });
        Assert.Equal("fatura-aktarim-2026-11.csv", Path.GetFileName(yol));
        Assert.Equal(new[] { "Alıcı;Adres;Tutar", "Şükrü Çağlar;\"Gül Sk.; No: 3\";1250", "İlknur Öz;;10" }, File.ReadAllLines(yol, System.Text.Encoding.UTF8));
    }
}
