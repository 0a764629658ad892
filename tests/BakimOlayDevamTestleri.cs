/*
 * Runs integration tests against a fresh Ortam database. Each one saves and deletes through
 * Uygulama, then reads rows back to check what the behaviour hooks derived for care records,
 * incidents, attendance movements and staff. They also check the side effects on related tables
 * and the refusals. Ortam.Hatasi returns text from a failing action, which the tests match with
 * Assert.Contains.
 */
using CY.Veri;

namespace BrameLor.Tests;

/// <summary>Bakım kayıtları, olaylar, devam hareketleri ve personel.</summary>
public class BakimOlayDevamTestleri
{
    [Fact]
    public void KiloKaybiVeUcuncuKotuOgunUyariVerir()
    {
        using var o = new Ortam(demo: false);
        var app = o.App;
        var sid = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Bakım" });
        // Attaches the resident id and re-reads the stored row, so the assertions see fields
        // filled in by hooks.
        Kayit Kaydet(Kayit k) { k["sakin_id"] = sid; return app.Bul("bakim_kaydi", app.Kaydet("bakim_kaydi", k))!; }
        // Sets a baseline weight of 60 thirty days back. Against it, the test expects a later 58
        // to stay at yok and 57 to raise uyari with a "kilo kaybı" message.
        Kaydet(new Kayit { ["tur"] = "kilo", ["kilo"] = 60, ["zaman"] = Ortam.Gun(-30) + " 10:00:00" });
        Assert.Equal("yok", Kaydet(new Kayit { ["tur"] = "kilo", ["kilo"] = 58 })["uyari_seviyesi"]);
        var kayip = Kaydet(new Kayit { ["tur"] = "kilo", ["kilo"] = 57 });
        Assert.Equal("uyari", kayip["uyari_seviyesi"]);
        Assert.Contains("kilo kaybı", kayip.Metin("uyari_metni"));

        var gun = Tr.Bugun();
        // Three poorly eaten meals on one day: the test expects the second to give no warning and
        // the third to give uyari, with vardiya set to aksam for the 18:00 meal.
        Kaydet(new Kayit { ["tur"] = "ogun", ["ogun"] = "kahvalti", ["yeme_orani"] = "az", ["zaman"] = gun + " 08:00:00" });
        Assert.Equal("yok", Kaydet(new Kayit { ["tur"] = "ogun", ["ogun"] = "ogle", ["yeme_orani"] = "yemedi", ["zaman"] = gun + " 12:30:00" })["uyari_seviyesi"]);
        var ucuncu = Kaydet(new Kayit { ["tur"] = "ogun", ["ogun"] = "aksam", ["yeme_orani"] = "yemedi", ["zaman"] = gun + " 18:00:00" });
        Assert.Equal("uyari", ucuncu["uyari_seviyesi"]);
        Assert.Equal("aksam", ucuncu["vardiya"]);
    }

    [Fact]
    public void VefatOlayiHareketAcarKapananOlaySilinmezAgirOlayBildirimIster()
    {
        using var o = new Ortam();
        var app = o.App;
        var sid = o.KurumdaSakin("Test Vefat", Ortam.Gun(-30));
        // The test expects a death incident to open one vefat movement, set the resident's durum
        // to vefat and set il_mudurlugu_bildirimi_gerekli to 1. A minor fall with no resident
        // leaves that flag at 0.
        var vefat = app.Kaydet("olay_kaydi", new Kayit { ["sakin_id"] = sid, ["olay_zamani"] = Tr.Simdi(), ["tur"] = "vefat", ["ciddiyet"] = "olum" });
        Assert.Equal(1, app.Say("devam_hareket", new Kosul { ["sakin_id"] = sid, ["tur"] = "vefat" }));
        Assert.Equal("vefat", app.Bul("sakin", sid)!.Metin("durum"));
        Assert.Equal(1, app.Bul("olay_kaydi", vefat)!.Tam("il_mudurlugu_bildirimi_gerekli"));

        var dusme = app.Kaydet("olay_kaydi", new Kayit { ["olay_zamani"] = Tr.Simdi(), ["tur"] = "dusme", ["ciddiyet"] = "zarar_yok" });
        Assert.Equal(0, app.Bul("olay_kaydi", dusme)!.Tam("il_mudurlugu_bildirimi_gerekli"));
        // Closes the incident through the update path by sending only durum. Deleting it is then
        // refused, while an open incident deletes normally.
        app.Kaydet("olay_kaydi", new Kayit { ["durum"] = "kapandi" }, dusme);
        Assert.Contains("silinemez", Ortam.Hatasi(() => app.Sil("olay_kaydi", dusme)));
        var acik = app.Kaydet("olay_kaydi", new Kayit { ["olay_zamani"] = Tr.Simdi(), ["tur"] = "sikayet", ["ciddiyet"] = "hafif" });
        app.Sil("olay_kaydi", acik);
        Assert.Null(app.Bul("olay_kaydi", acik));
    }

    [Fact]
    public void DevamCakismaYatakDegisikligiGeriAlmaVeGunKodlari()
    {
        using var o = new Ortam();
        var app = o.App;
        var sid = o.KurumdaSakin("Test Devam", Ortam.Gun(-60));
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "izin", ["baslangic"] = Ortam.Gun(1), ["bitis"] = Ortam.Gun(5) });
        // A hospital stay from day 3 to 7 overlaps the leave from day 1 to 5 and is rejected. One
        // starting on day 5, the leave's last day, is accepted.
        Assert.Contains("çakışıyor", Ortam.Hatasi(() => app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "hastane", ["baslangic"] = Ortam.Gun(3), ["bitis"] = Ortam.Gun(7) })));
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "hastane", ["baslangic"] = Ortam.Gun(5), ["bitis"] = Ortam.Gun(7) });

        var eski = app.Kaydet("yatak", new Kayit { ["blok"] = "T", ["oda_no"] = "1" });
        var yeni = app.Kaydet("yatak", new Kayit { ["blok"] = "T", ["oda_no"] = "2" });
        app.Kaydet("sakin", new Kayit { ["yatak_id"] = eski }, sid);
        Assert.Equal("dolu", app.Bul("yatak", eski)!.Metin("durum"));
        // The test expects a bed change to move the resident and swap both beds' durum. Deleting
        // the movement restores the old bed and both states.
        var degisim = app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "yatak_degisikligi", ["yeni_yatak_id"] = yeni });
        Assert.Equal(yeni, app.Bul("sakin", sid)!.Tam("yatak_id"));
        Assert.Equal(("bos", "dolu"), (app.Bul("yatak", eski)!.Metin("durum"), app.Bul("yatak", yeni)!.Metin("durum")));
        app.Sil("devam_hareket", degisim);
        Assert.Equal(eski, app.Bul("sakin", sid)!.Tam("yatak_id"));
        Assert.Equal(("dolu", "bos"), (app.Bul("yatak", eski)!.Metin("durum"), app.Bul("yatak", yeni)!.Metin("durum")));

        // bas is the first day of the month four months back, and G(g) gives day g of that month.
        var bas = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-4);
        string G(int g) => bas.AddDays(g - 1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var ay = o.KurumdaSakin("Test Takvim", G(2));
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = ay, ["tur"] = "izin", ["baslangic"] = G(5), ["bitis"] = G(8) });
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = ay, ["tur"] = "hastane", ["baslangic"] = G(10), ["bitis"] = G(12) });
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = ay, ["tur"] = "ayrilis", ["baslangic"] = G(20), ["ayrilis_nedeni"] = "aile_yanina" });
        var kodlar = Cb.GunKodlari(app, app.Bul("sakin", ay)!, G(1), Cb.AySonu(G(1)));
        Assert.Equal(DateTime.DaysInMonth(bas.Year, bas.Month), kodlar.Count);
        // Expects one entry per day of the month. Day 1 is blank because admission is on day 2.
        // Days 5–7 show İ and days 10–11 show H, while the end days 8 and 12 show K. A marks the
        // days from the departure on day 20.
        Assert.Equal("|K|K|K|İ|İ|İ|K|K|H|H|K|K|K|K|K|K|K|K|A|A", string.Join("|", kodlar.Values.Take(21)));
    }

    [Fact]
    public void PersonelPiniOzetOlarakSaklanirKaydiOlanSilinmez()
    {
        using var o = new Ortam();
        var app = o.App;
        // A PIN with a letter is rejected with a message mentioning 4-6. A valid one is kept only
        // as pin_hash, with pin_yeni cleared, and gorev hekim gives kadro_grubu saglik.
        Assert.Contains("4-6", Ortam.Hatasi(() => app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Test PIN", ["pin_yeni"] = "12a" })));
        var id = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Test PIN", ["gorev"] = "hekim", ["pin_yeni"] = "4321" });
        var p = app.Bul("personel", id)!;
        Assert.True(p.Bos("pin_yeni"));
        Assert.True(Kimlik.SifreDogrula("4321", p.Metin("pin_hash")));
        Assert.False(Kimlik.SifreDogrula("1234", p.Metin("pin_hash")));
        Assert.Equal("saglik", p.Metin("kadro_grubu"));
        Assert.Equal(1, app.SanalDeger("personel", "pin_var", p));

        // Takes any staff id referenced by ilac_uygulama in the default Ortam data and expects
        // deleting that person to be refused. The new staff member has no records and deletes.
        var kayitli = app.Db.DegerTam("SELECT `uygulayan_id` FROM `ilac_uygulama` WHERE `uygulayan_id` IS NOT NULL LIMIT 1");
        Assert.Contains("silinemez", Ortam.Hatasi(() => app.Sil("personel", kayitli)));
        app.Sil("personel", id);
        Assert.Null(app.Bul("personel", id));
    }
}
