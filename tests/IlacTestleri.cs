/*
 * Checks medication orders, tablet PIN sessions and the daily maintenance run on demo data. Orders
 * come from the Talimat helper, which tests adjust before saving through Kaydet, and results are
 * read back with Bul and Say. The tablet test relies on demo staff names and their PINs. The
 * maintenance test seeds the last-run setting so that its first call actually runs.
 */
using CY.Veri;

namespace BrameLor.Tests;

/// <summary>İlaç talimatları, tablet PIN oturumu ve günlük bakım.</summary>
public class IlacTestleri
{
    /// <summary>
    /// Builds a twice-daily tablet order at 09:00 and 21:00 with stock 10, starting yesterday;
    /// callers change fields before saving.
    /// </summary>
    static Kayit Talimat(long sid, string ilac, string saatler = "09:00;21:00") => new()
    {
        ["sakin_id"] = sid, ["ilac_adi"] = ilac, ["form"] = "tablet", ["doz"] = 500, ["birim"] = "mg", ["doz_adet"] = 1,
        ["siklik"] = "gunde_2", ["saatler"] = saatler, ["baslangic"] = Ortam.Gun(-1), ["stok_miktar"] = 10, ["durum"] = "aktif",
    };

    [Fact]
    public void TalimatAlerjiKapisiStokSlotDegisimVeSilmeKilidi()
    {
        using var o = new Ortam();
        var app = o.App;
        var sid = o.KurumdaSakin("Test İlaç Sakini", Ortam.Gun(-20));
        app.Kaydet("sakin", new Kayit { ["alerjiler"] = "Penisilin; lateks" }, sid);
        // The allergy text contains Penisilin, so an order for Penisilin V is rejected with ALERJİ
        // until alerji_uyarisi_onay is set.
        Assert.Contains("ALERJİ", Ortam.Hatasi(() => app.Kaydet("ilac_order", Talimat(sid, "Penisilin V"))));
        var izinli = Talimat(sid, "Penisilin V"); izinli["alerji_uyarisi_onay"] = 1;
        app.Kaydet("ilac_order", izinli);

        var id = app.Kaydet("ilac_order", Talimat(sid, "Parasetamol"));
        var t = app.Bul("ilac_order", id)!;
        // Twice daily at one tablet each gives 2 per day, and a stock of 10 divided by 2 gives
        // kalan_gun 5.
        Assert.Equal(2m, t.Ondalik("gunluk_tuketim"));
        Assert.Equal(5, t.Tam("kalan_gun"));
        Assert.Matches(@"^ORD-\d{6}$", t.Metin("order_no"));

        var yarin = Ortam.Gun(1);
        // Tomorrow's total is at least this order's two slots; the repeat call limited to id
        // creates 0, so existing slots are not created a second time.
        Assert.True(Cb.SlotUret(app, yarin) >= 2);
        Assert.Equal(2, app.Say("ilac_uygulama", new Kosul { ["order_id"] = id, ["planlanan_zaman >="] = yarin }));
        Assert.Equal(0, Cb.SlotUret(app, yarin, id));

        var yeni = Talimat(sid, "Parasetamol 1 g"); yeni["onceki_order_id"] = id;
        // Linking onceki_order_id stops the old order and leaves it no planned slots from tomorrow
        // on.
        var yeniId = app.Kaydet("ilac_order", yeni);
        Assert.Equal("durduruldu", app.Bul("ilac_order", id)!.Metin("durum"));
        Assert.Equal(0, app.Say("ilac_uygulama", new Kosul { ["order_id"] = id, ["durum"] = "planli", ["planlanan_zaman >="] = yarin }));

        var uygulayan = app.Listele("personel", new Kosul { ["ilac_verme_yetkisi"] = 1, ["aktif"] = 1 }, "id ASC", 1)[0];
        var simdi = Tr.Simdi();
        app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = yeniId, ["planlanan_zaman"] = simdi, ["uygulama_zamani"] = simdi, ["durum"] = "verildi", ["uygulayan_id"] = uygulayan.Id });
        // Recording one given dose takes the replacement order's stock from 10 to 9, and after
        // that the order can no longer be deleted.
        Assert.Equal(9m, app.Bul("ilac_order", yeniId)!.Ondalik("stok_miktar"));
        Assert.Contains("silinemez", Ortam.Hatasi(() => app.Sil("ilac_order", yeniId)));
    }

    [Fact]
    public void TabletPinOturumuYanlisPinVeKilit()
    {
        using var o = new Ortam();
        var app = o.App;
        long Personel(string ad) => app.Listele("personel", new Kosul { ["ad_soyad"] = ad }, "id ASC", 1)[0].Id;
        var elif = Personel("Elif Kaya");
        // No one is signed in on the tablet until TabletGiris succeeds, and TabletCikis clears the
        // session again.
        Assert.Null(Cb.TabletPersonel(app));
        Assert.Equal(elif, Cb.TabletGiris(app, elif, "1111").Id);
        Assert.Equal(elif, Cb.TabletPersonel(app)!.Id);
        Cb.TabletCikis(app);
        Assert.Null(Cb.TabletPersonel(app));

        var serkan = Personel("Serkan Aydın");
        Assert.Contains("PIN hatalı", Ortam.Hatasi(() => Cb.TabletGiris(app, serkan, "9999")));
        // One wrong PIN above plus four here makes five failures, and the sixth attempt gets the
        // 15-minute lock message even with a different PIN.
        for (var i = 0; i < 4; i++) Ortam.Hatasi(() => Cb.TabletGiris(app, serkan, "9999"));
        Assert.Contains("15 dakika", Ortam.Hatasi(() => Cb.TabletGiris(app, serkan, "2222")));
        // The lock ends 14 to 15 minutes from now and is kept per staff member, so Elif can still
        // sign in.
        Assert.InRange((Cb.Tablet(app).PinKilidi[serkan].Kilit - Saat.Simdi).TotalMinutes, 14, 15);
        Assert.Equal(elif, Cb.TabletGiris(app, elif, "1111").Id);
    }

    [Fact]
    public void GunlukBakimBitenTalimatiKapatirDunkuDozuAtlarVeGundeBirKezKosar()
    {
        using var o = new Ortam();
        var app = o.App;
        var sid = o.KurumdaSakin("Test Bakım Sakini", Ortam.Gun(-20));
        Kayit Biten(string ad) { var t = Talimat(sid, ad); t["baslangic"] = Ortam.Gun(-10); t["bitis"] = Ortam.Gun(-1); return t; }
        var biten = app.Kaydet("ilac_order", Biten("Test Antibiyotik"));
        var surer = app.Kaydet("ilac_order", Talimat(sid, "Test Vitamin"));
        // A dose planned for yesterday at 09:00 that is never administered.
        var dun = app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = surer, ["planlanan_zaman"] = Ortam.Gun(-1) + " 09:00:00" }, null, null, KaydetSecenek.SessizSecenek);
        // Setting the last-run day to yesterday lets the next GunlukBakim call run.
        app.AyarYaz("cb_gunluk_bakim", Ortam.Gun(-1));

        Cb.GunlukBakim(app);
        Assert.Equal("bitti", app.Bul("ilac_order", biten)!.Metin("durum"));
        Assert.Equal("aktif", app.Bul("ilac_order", surer)!.Metin("durum"));
        Assert.Equal("atlandi", app.Bul("ilac_uygulama", dun)!.Metin("durum"));
        // The run closes the order whose bitis was yesterday, marks yesterday's open dose atlandi
        // and stores today as the last-run day.
        Assert.Equal(Tr.Bugun(), app.Ayar("cb_gunluk_bakim"));

        var ikinci = app.Kaydet("ilac_order", Biten("Test Şurup"));
        // A second call on the same day does nothing, so the newly saved order that has already
        // ended stays aktif.
        Cb.GunlukBakim(app);
        Assert.Equal("aktif", app.Bul("ilac_order", ikinci)!.Metin("durum"));
    }
}
