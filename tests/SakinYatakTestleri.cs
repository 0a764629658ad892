/*
 * Checks demo data volume, the bed status rule, relative and guardian fields, bed codes and
 * deletion, and that every scale answer has a labelled option in the schema. All tests except the
 * first use an empty database, so their counts and flags depend only on what the test itself
 * saves.
 */
using CY.Veri;

namespace BrameLor.Tests;

/// <summary>Demo verisi, yakınlar, yataklar ve ölçek maddeleri.</summary>
public class SakinYatakTestleri
{
    [Fact]
    public void DemoVerisiHerBolumuDoldururVeYatakDurumlariSakinleriIzler()
    {
        using var o = new Ortam();
        var app = o.App;
        // Each table must hold at least the listed number of demo rows, and a failure message
        // names the table that fell short.
        foreach (var (tablo, enAz) in new[] { ("sakin", 17), ("yatak", 21), ("personel", 10), ("ilac_order", 32), ("ilac_uygulama", 1), ("bakim_kaydi", 1), ("olay_kaydi", 5), ("tahakkuk", 2), ("cari_hareket", 1), ("yakin", 1), ("belge_takip", 1) })
            Assert.True(app.Say(tablo, new Kosul()) >= enAz, tablo);
        // The demo data has exactly four users.
        Assert.Equal(4, app.Say("kullanici", new Kosul()));
        var durumlar = new HashSet<string>();
        foreach (var y in app.Listele("yatak", new Kosul()))
        {
            var dolu = app.Say("sakin", new Kosul { ["yatak_id"] = y.Id, ["durum"] = Cb.Kurumda }) > 0;
            var rezerve = app.Say("sakin", new Kosul { ["yatak_id"] = y.Id, ["durum"] = "on_kayit" }) > 0;
            // bakimda and kapali stay as set; otherwise a resident in Kurumda status makes the bed
            // dolu, an on_kayit resident makes it rezerve, and none leaves it bos.
            var beklenen = y.Metin("durum") is "bakimda" or "kapali" ? y.Metin("durum") : dolu ? "dolu" : rezerve ? "rezerve" : "bos";
            Assert.Equal(beklenen, y.Metin("durum"));
            durumlar.Add(y.Metin("durum"));
        }
        Assert.Contains("dolu", durumlar);
        Assert.Contains("bos", durumlar);
        var okan = app.Listele("yakin", new Kosul { ["ad_soyad"] = "Okan Ekinci" })[0];
        Assert.False(okan.Bool("birincil_iletisim") || okan.Bool("fatura_muhatabi") || okan.Bool("saglik_ozeti_gorebilir"));
        // This relative has none of the three contact flags, and BirincilYakin still returns the
        // other demo relative of the same resident.
        Assert.Equal("Nuran Ekinci", Cb.BirincilYakin(app, okan.Tam("sakin_id"))!.Metin("ad_soyad"));
    }

    [Fact]
    public void YakinVasiAlanlariTemizlenirVeTekBirincilIletisimKalir()
    {
        using var o = new Ortam(demo: false);
        var app = o.App;
        var sid = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Sakin" });
        var cocuk = app.Kaydet("yakin", new Kayit { ["sakin_id"] = sid, ["ad_soyad"] = "Ali", ["yakinlik"] = "cocuk", ["vasi_karar_no"] = "2024/1", ["vasi_mahkeme"] = "Bursa", ["birincil_iletisim"] = 1 });
        // For a relative who is not vasi, the guardianship fields are cleared on save.
        Assert.True(app.Bul("yakin", cocuk)!.Bos("vasi_karar_no"));
        Assert.True(app.Bul("yakin", cocuk)!.Bos("vasi_mahkeme"));
        var vasi = app.Kaydet("yakin", new Kayit { ["sakin_id"] = sid, ["ad_soyad"] = "Veli", ["yakinlik"] = "vasi", ["vasi_karar_no"] = "2024/2", ["birincil_iletisim"] = 1 });
        Assert.Equal("2024/2", app.Bul("yakin", vasi)!.Metin("vasi_karar_no"));
        // Marking a second relative as birincil_iletisim clears the flag on the first, and saving
        // another relative with 0 leaves the current one unchanged.
        Assert.Equal(0, app.Bul("yakin", cocuk)!.Tam("birincil_iletisim"));
        app.Kaydet("yakin", new Kayit { ["sakin_id"] = sid, ["ad_soyad"] = "Ayşe", ["yakinlik"] = "torun", ["birincil_iletisim"] = 0 });
        Assert.Equal(1, app.Bul("yakin", vasi)!.Tam("birincil_iletisim"));
    }

    [Fact]
    public void YatakKoduSilmeKilidiVeMevcutSakin()
    {
        using var o = new Ortam(demo: false);
        var app = o.App;
        var yatak = app.Kaydet("yatak", new Kayit { ["blok"] = "C", ["oda_no"] = "305", ["yatak_no"] = "2" });
        Assert.Equal("C-305-2", app.Bul("yatak", yatak)!.Metin("kod"));
        // kod joins blok, oda_no and yatak_no with dashes and skips any missing part, so A and 3
        // give A-3.
        Assert.Equal("A-3", app.Bul("yatak", app.Kaydet("yatak", new Kayit { ["blok"] = "A", ["yatak_no"] = "3" }))!.Metin("kod"));
        Assert.Null(app.SanalDeger("yatak", "mevcut_sakin", app.Bul("yatak", yatak)!));
        app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Rezerve", ["hizmet_turu"] = "yatili_yasli", ["yatak_id"] = yatak });
        // A resident linked to the bed without an admission shows with the '(ön kayıt)' suffix,
        // and a bed linked this way cannot be deleted.
        Assert.Equal("Test Rezerve (ön kayıt)", app.SanalDeger("yatak", "mevcut_sakin", app.Bul("yatak", yatak)!));
        Assert.Contains("silinemez", Ortam.Hatasi(() => app.Sil("yatak", yatak)));
        Assert.NotNull(app.Bul("yatak", yatak));
        var bos = app.Kaydet("yatak", new Kayit { ["blok"] = "D", ["oda_no"] = "1" });
        // A bed that no resident refers to is deleted outright.
        app.Sil("yatak", bos);
        Assert.Null(app.Bul("yatak", bos));
    }

    /// <summary>Form, ayrıntı ve listeler seçenekleri şemadan alır: her ölçek maddesinin her yanıtı (en yükseği dahil) etiketiyle orada.</summary>
    [Fact]
    public void OlcekMaddelerininTumYanitlariSemadaEtiketleriyle()
    {
        using var o = new Ortam(demo: false);
        var app = o.App;
        // Scales with no item list are skipped through the empty default.
        foreach (var (_, tanim) in Cb.Olcekler)
            foreach (var (alan, _, secenekler) in tanim.Maddeler ?? [])
            {
                // Each item's option count must equal the schema field's, and Goster must return
                // the label for every value.
                Assert.Equal(secenekler.Count, app.Sema.Tablo("degerlendirme")!.Alan(alan)!.Secenekler.Count);
                foreach (var (deger, metin) in secenekler) Assert.Equal(metin, app.Goster("degerlendirme", alan, deger));
            }
    }
}
