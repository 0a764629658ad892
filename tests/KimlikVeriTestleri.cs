/*
 * Checks login and role permissions, prefixed sector settings, query condition forms, the save
 * pipeline and the empty-value helpers, each on a fresh database without demo data. The save test
 * follows its records through defaults, merging updates, validation, accrual totals and numbering.
 * It then covers transaction rollback and savepoints, and ends with a count of log rows that
 * depends on which of the earlier saves were kept.
 */
using CY.Veri;

namespace BrameLor.Tests;

/// <summary>Kimlik, izinler, ayarlar ve işlerin dayandığı veri katmanı kuralları.</summary>
public class KimlikVeriTestleri
{
    [Fact]
    public void IzinRoleVeTabloyaGoreGirisSifreyleAyarlarSektorOnekiyle()
    {
        using var o = new Ortam(demo: false);
        var app = o.App;
        // With nobody logged in and no demo data, the write check on yatak passes.
        Assert.True(app.Kimlik.Izin("yatak", "yaz"));
        app.KullaniciOlustur("Test Hemşire", "hemsire@test.local", "Gizli123", "hemsire");
        app.KullaniciOlustur("Test Muhasebe", "muhasebe@test.local", "Gizli123", "muhasebe");
        // The password comparison is case-sensitive while the e-mail lookup is not, and a failed
        // login leaves Kullanici null.
        Assert.False(app.Kimlik.Giris("hemsire@test.local", "gizli123"));
        Assert.Null(app.Kimlik.Kullanici);
        Assert.True(app.Kimlik.Giris("HEMSIRE@test.local", "Gizli123"));
        Assert.Equal("hemsire", app.Kimlik.Rol);
        // The hemsire role may write ilac_order, may only read tahakkuk and may not write yatak;
        // muhasebe is the reverse for tahakkuk and ilac_order.
        Assert.True(app.Kimlik.Izin("ilac_order", "yaz"));
        Assert.False(app.Kimlik.Izin("tahakkuk", "yaz"));
        Assert.False(app.Kimlik.Izin("yatak", "yaz"));
        Assert.True(app.Kimlik.Izin("tahakkuk", "oku"));
        Assert.True(app.Kimlik.Giris("muhasebe@test.local", "Gizli123"));
        Assert.True(app.Kimlik.Izin("tahakkuk", "yaz"));
        Assert.False(app.Kimlik.Izin("ilac_order", "yaz"));
        app.YoneticiOlustur("Test Yönetici", "yonetici@test.local", "Gizli123");
        Assert.True(app.Kimlik.Giris("yonetici@test.local", "Gizli123"));
        // The yönetici account has write access to yatak and reports Yonetici as true.
        Assert.True(app.Kimlik.Izin("yatak", "yaz") && app.Kimlik.Yonetici);

        // Only the sektor_-prefixed key is read: a missing or non-numeric value falls back to the
        // default, '7.9' yields its whole part 7, and the unprefixed tablet_bosta_dk is ignored.
        Assert.Equal(7, app.SektorAyarTam("tablet_bosta_dk", 7));
        app.AyarYaz("sektor_tablet_bosta_dk", "12");
        Assert.Equal(12, app.SektorAyarTam("tablet_bosta_dk", 7));
        app.AyarYaz("sektor_tablet_bosta_dk", "7.9");
        Assert.Equal(7, app.SektorAyarTam("tablet_bosta_dk", 5));
        app.AyarYaz("sektor_tablet_bosta_dk", "yok");
        Assert.Equal(5, app.SektorAyarTam("tablet_bosta_dk", 5));
        app.AyarYaz("tablet_bosta_dk", "30");
        Assert.Equal(5, app.SektorAyarTam("tablet_bosta_dk", 5));
        // A comma decimal separator is accepted, so '2,5' reads as 2.5.
        app.AyarYaz("sektor_pozisyon_saat", "2,5");
        Assert.Equal(2.5m, app.SektorAyarOndalik("pozisyon_saat", 2));
        // When the key is not set, SektorAyar returns the default as text.
        Assert.Equal("10", app.SektorAyar("kdv_orani", 10));
    }

    [Fact]
    public void KosulBicimleri()
    {
        using var o = new Ortam(demo: false);
        var app = o.App;
        app.Kaydet("yatak", new Kayit { ["blok"] = "A", ["oda_no"] = "1", ["ucret_farki"] = 100 });
        app.Kaydet("yatak", new Kayit { ["blok"] = "B", ["oda_no"] = "2", ["ucret_farki"] = 200, ["cinsiyet"] = "kadin" });
        app.Kaydet("yatak", new Kayit { ["blok"] = "C", ["oda_no"] = "3" });
        int Say(Kosul k) => app.Say("yatak", k);
        Assert.Equal(1, Say(new Kosul { ["blok"] = "A" }));
        // A space and an operator after the field name turn the key into a comparison.
        Assert.Equal(1, Say(new Kosul { ["ucret_farki >"] = 150 }));
        Assert.Equal(2, Say(new Kosul { ["ucret_farki >="] = 100, ["blok !="] = "C" }));
        // An array value matches any of its items, and an empty array matches no row.
        Assert.Equal(2, Say(new Kosul { ["blok"] = new[] { "A", "B" } }));
        Assert.Equal(0, Say(new Kosul { ["blok"] = Array.Empty<string>() }));
        // A null value matches rows where the field is null (beds A and C), and '!=' with null
        // matches the one bed that has it.
        Assert.Equal(2, Say(new Kosul { ["cinsiyet"] = null }));
        Assert.Equal(1, Say(new Kosul { ["cinsiyet !="] = null }));
        // A plain string added through the collection initializer is taken as a raw condition and
        // combined with the others.
        Assert.Equal(1, Say(new Kosul { { "blok", new List<string> { "B", "C" } }, "`oda_no` = '2'" }));
        // Sorted by blok descending, the order is C, B, A; a limit of 1 with an offset of 1 leaves
        // B.
        Assert.Equal(new[] { "B" }, app.Listele("yatak", new Kosul(), "blok DESC", 1, 1).Select(y => y.Metin("blok")));

        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Dün", ["ise_giris"] = Ortam.Gun(-1) });
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Yarın", ["ise_giris"] = Ortam.Gun(1) });
        // ':-1gun' and ':+0gun' are day offsets from today, so '<= yesterday' finds Dün and '>
        // today' finds Yarın.
        Assert.Equal("Dün", app.Listele("personel", new Kosul { ["ise_giris <="] = ":-1gun" }).Single().Metin("ad_soyad"));
        Assert.Equal("Yarın", app.Listele("personel", new Kosul { ["ise_giris >"] = ":+0gun" }).Single().Metin("ad_soyad"));
        // Both new staff rows get aktif 1 and ilac_verme_yetkisi 0 without the test setting them.
        Assert.Equal(2, app.Say("personel", new Kosul { ["aktif"] = 1, ["ilac_verme_yetkisi"] = 0 }));
    }

    [Fact]
    public void KayitAkisiBirlestirmeVarsayilanDogrulamaToplamNumaraVeGeriAlma()
    {
        using var o = new Ortam(demo: false);
        var app = o.App;
        // The unknown field ekstra is dropped, and durum and ruhsatta_kayitli get the defaults bos
        // and 0.
        var yatak = app.Kaydet("yatak", new Kayit { ["blok"] = "A", ["oda_no"] = "7", ["ekstra"] = "yok sayılır" });
        Assert.Equal("bos", app.Bul("yatak", yatak)!.Metin("durum"));
        Assert.Equal(0, app.Bul("yatak", yatak)!.Tam("ruhsatta_kayitli"));
        // Saving with an id updates that record and returns the same id; the update merges with
        // stored values, so kod is still built from A and 7.
        Assert.Equal(yatak, app.Kaydet("yatak", new Kayit { ["ucret_farki"] = 50 }, yatak));
        var y = app.Bul("yatak", yatak)!;
        Assert.Equal(("A-7", 50m), (y.Metin("kod"), y.Ondalik("ucret_farki")));
        Assert.False(y.ContainsKey("ekstra"));
        // Saving against an id that does not exist throws.
        Ortam.Hatasi(() => app.Kaydet("yatak", new Kayit(), 999));

        // Errors are collected per field: missing ad_soyad, aktif out of its range and an invalid
        // date, with no entry for tckn.
        var d = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("personel", new Kayit { ["ise_giris"] = "2024-13-45", ["aktif"] = 2, ["tckn"] = 5 }));
        Assert.Equal(new[] { "ad_soyad", "aktif", "ise_giris" }, d.Hatalar.Keys.Order());

        var kalemler = new List<Kayit> { new() { ["hizmet"] = "diger", ["miktar"] = 2, ["birim_fiyat"] = 10.005m }, new() { ["hizmet"] = "diger", ["miktar"] = 1, ["birim_fiyat"] = 5 } };
        var t = app.Kaydet("tahakkuk", new Kayit { ["tur"] = "bakanlik_hakedis", ["donem_bas"] = "2026-01-01", ["indirim"] = 1.01m }, kalemler: kalemler);
        var th = app.Bul("tahakkuk", t)!;
        // The lines are 2 × 10.005 = 20.01 and 5, so ara_toplam is 25.01; less the 1.01 discount,
        // matrah is 24, KDV of 2.4 is 10% of that, and genel_toplam is 26.4.
        Assert.Equal((25.01m, 24m, 2.4m, 26.4m), (th.Ondalik("ara_toplam"), th.Ondalik("matrah"), th.Ondalik("kdv_tutari"), th.Ondalik("genel_toplam")));
        // belge_no is TH- followed by the id padded to six digits, while donem, the month-end
        // donem_bit and the taslak status are filled in from donem_bas.
        Assert.Equal($"TH-{t:D6}", th.Metin("belge_no"));
        Assert.Equal(("2026-01", "2026-01-31", "taslak"), (th.Metin("donem"), th.Metin("donem_bit"), th.Metin("durum")));
        // Saving without kalemler keeps the existing two lines, while passing a list replaces them
        // and leaves only the 20.01 line.
        app.Kaydet("tahakkuk", new Kayit { ["aciklama"] = "Not" }, t);
        Assert.Equal(2, app.Say("tahakkuk_kalem", new Kosul { ["tahakkuk_id"] = t }));
        app.Kaydet("tahakkuk", new Kayit(), t, kalemler.Take(1).ToList());
        Assert.Equal(20.01m, app.Bul("tahakkuk", t)!.Ondalik("ara_toplam"));
        Assert.Equal(1, app.Say("tahakkuk_kalem", new Kosul { ["tahakkuk_id"] = t }));

        // The second save fails on the missing bed 9999, and the whole block is rolled back, bed Z
        // included.
        Assert.Throws<Hata>(() => app.Db.Islem(() =>
        {
            app.Kaydet("yatak", new Kayit { ["blok"] = "Z" });
            app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Yatağı olmayan", ["yatak_id"] = 9999 });
        }));
        Assert.Equal(0, app.Say("yatak", new Kosul { ["blok"] = "Z" }));
        app.Db.Islem(() =>
        {
            app.Kaydet("yatak", new Kayit { ["blok"] = "Y" });
            // Throwing inside KayitNoktasi undoes only bed X, and bed Y from the outer block is
            // kept.
            try { app.Db.KayitNoktasi(() => { app.Kaydet("yatak", new Kayit { ["blok"] = "X" }); throw new Hata("geri"); }); } catch (Hata) { }
        });
        Assert.Equal((1, 0), (app.Say("yatak", new Kosul { ["blok"] = "Y" }), app.Say("yatak", new Kosul { ["blok"] = "X" })));
        // The three log rows are the insert and the update of bed A-7 and the insert of Y; the
        // rolled-back saves leave none.
        Assert.Equal(3, app.Say("islem_kaydi", new Kosul { ["tablo"] = "yatak", ["islem"] = new[] { "ekle", "guncelle" } }));
    }

    [Fact]
    public void BosVeNullVeyaBosSifirdaAyrilir()
    {
        var k = new Kayit { ["sifir"] = 0, ["bos"] = " ", ["null"] = null, ["deger"] = 0.5m };
        // Bos treats zero, whitespace, null and a missing key as empty, while NullVeyaBos does not
        // count zero as empty.
        Assert.True(k.Bos("sifir") && k.Bos("bos") && k.Bos("null") && k.Bos("yok"));
        Assert.False(k.Bos("deger"));
        Assert.False(Cevir.NullVeyaBos(k["sifir"]));
        Assert.True(Cevir.NullVeyaBos(k["bos"]) && Cevir.NullVeyaBos(k["yok"]));
        // Reading a missing key gives null instead of throwing, Tam gives 0 for it, and
        // TamVeyaNull on whitespace gives null.
        Assert.Null(k["yok"]);
        Assert.Equal((0L, (long?)null, (string?)null), (k.Tam("yok"), k.TamVeyaNull("bos"), k.MetinVeyaNull("null")));
    }
}
