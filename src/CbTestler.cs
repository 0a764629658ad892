/*
 * Registers behaviour tests that drive the application through its public record API, `app.Kaydet`
 * to save, `app.Bul` / `app.Listele` / `app.Say` to read back, and `app.Dogrula` to assert. Each
 * test passes a name and a body to `Davranis.Test`, and that body receives the application
 * instance. The tests cover care-level scoring, bed and licence-capacity rules, controlled and PRN
 * medication, ministry and family billing, deposit money and vital or incident follow-up. Inside a
 * test the steps run in order and each step builds on records saved earlier. Private helpers build
 * date strings, merge field dictionaries and turn an expected rejection into a message string that
 * can be asserted on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace BrameLor;

/// <summary>
/// Bakım, ruhsat, ilaç, emanet, vital ve muhasebe kurallarını sınayan davranış testleri.
/// </summary>
public static class CbTestler
{
    /// Doğrulama ya da veri hatasının mesajı; hata yoksa boş metin.
    private static string Engellenir(Action f)
    {
        // Runs the action and turns an expected rejection into text. A `DogrulamaHatasi` or `Hata`
        // becomes a non-empty message, and any other exception type propagates out of the test.
        try { f(); }
        catch (DogrulamaHatasi d)
        {
            // Joins the exception message with every per-field error value so that assertions can
            // search either source. Trim removes the stray space when the message or the error
            // list is empty.
            var m = (d.Message + " " + string.Join(" ", d.Hatalar.Values)).Trim();
            // Falls back to a fixed non-empty word so that a rejection carrying no text is still
            // detected by the `Length > 0` checks.
            return m.Length > 0 ? m : "engellendi";
        }
        catch (Hata u) { return u.Message.Trim().Length > 0 ? u.Message : "engellendi"; }
        // An empty result means the action succeeded, so callers read a zero length as "not
        // blocked".
        return string.Empty;
    }

    /// Bugünden <paramref name="ayOnce"/> ay öncesinin 1'i.
    private static string AyBasi(int ayOnce)
    {
        // Takes the current date from `Saat.Bugun` and reads it a second time for the day number
        // used just below.
        var b = Saat.Bugun;
        // Steps back to day 1 of the current month first and only then subtracts whole months, so
        // the result is always a 1st. For example, on the 17th `AddDays(1 - 17)` moves back 16
        // days to the 1st, and `AddMonths(-3)` then gives the 1st three months earlier.
        b = b.AddDays(1 - Saat.Bugun.Day).AddMonths(-ayOnce);
        // Formats as `yyyy-MM-dd` with the invariant culture, so strings sort in date order and
        // compare equal to dates stored the same way.
        return b.ToString("yyyy-MM-dd", Inv);
    }

    /// Ayın n'inci gününün tarihi.
    private static string AyGunu(string bas, int g) => Cb.Ekle(bas, g - 1);

    /// Bugünden n gün sonrasının tarihi.
    private static string Gun(int n)
    {
        // Reads today's date, which this helper offsets by n days. A negative n gives a past date.
        var b = Saat.Bugun;
        // A negative n moves into the past: `Gun(-10)` is ten days ago and `Gun(7)` is a week
        // ahead.
        b = b.AddDays(n);
        return b.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>
    /// Invariant culture keeps the date formatting free of local month names and separators. It is
    /// a static readonly field, so it is initialised before any helper in the class runs.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// Barthel formunda toplamı 50 olan eksiksiz taslak.
    internal static Kayit BarthelTaslagi() => new()
    {
        ["b_beslenme"] = "p5",
        ["b_banyo"] = "p0",
        ["b_bakim"] = "p5",
        ["b_giyinme"] = "p5",
        ["b_bagirsak"] = "p10",
        ["b_mesane"] = "p5",
        ["b_tuvalet"] = "p5",
        ["b_transfer"] = "p10",
        ["b_mobilite"] = "p5",
        ["b_merdiven"] = "p0",
    };

    /// Bir kaydın üzerine, verilmemiş alanları tamamlar.
    private static Kayit Ekle(Kayit a, Kayit b)
    {
        // Copies only the keys that `a` lacks, so any value already set on `a` wins over the
        // template in `b`. `a` is modified in place and also returned, which lets calls be nested
        // inside a `Kaydet` argument.
        foreach (var kv in b) if (!a.ContainsKey(kv.Key)) a[kv.Key] = kv.Value;
        return a;
    }

    /// <summary>
    /// Registers every test on the given `Davranis`. The bodies run later when `Davranis` invokes
    /// them, not at registration time.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // Checks that saved assessments write derived scores back to both the assessment and the
        // resident, and that only the newest assessment stays current.
        d.Test("Barthel ve Braden puanı bakım düzeyini, pozisyon takibini ve tekrar tarihini günceller", app =>
        {
            // Creates a fresh resident so the assessments below start with no earlier scores for
            // that resident.
            var sid = app.Kaydet("sakin", new Kayit
            {
                ["ad_soyad"] = "Test Barthel Sakini",
                ["cinsiyet"] = "kadin",
                ["hizmet_turu"] = "yatili_yasli",
                ["odeme_kaynagi"] = "ozel_aile",
                ["mobilite"] = "yurutec",
            });
            // Merges the resident, scale and date fields onto the 50-point draft. The draft items
            // sum to 5+0+5+5+10+5+5+10+5+0 = 50, and the date is set ten days back so that the
            // later assessments dated today are newer.
            long b = app.Kaydet("degerlendirme", Ekle(new Kayit { ["sakin_id"] = sid, ["olcek"] = "barthel", ["tarih"] = Gun(-10) }, BarthelTaslagi()));
            var s = app.Bul("degerlendirme", b);
            // `toplam_puan` is not supplied in the draft, so a value of 50 here shows the total
            // was computed on save from the item codes.
            app.Dogrula(s.Tam("toplam_puan") == 50, "Barthel toplamı 50 olmalı, bulunan: " + s.Metin("toplam_puan"));
            var sakin = app.Bul("sakin", sid);
            // Reloads the resident to see the fields updated by saving the assessment. The test
            // expects a Barthel of 50 to map to care level "ileri".
            app.Dogrula(sakin.Metin("bakim_duzeyi") == "ileri" && sakin.Tam("son_barthel") == 50, "Bakım düzeyi \"ileri\" ve son Barthel 50 olmalı, bulunan: " + sakin.Metin("bakim_duzeyi") + " / " + sakin.Metin("son_barthel"));

            // Puanlanmamış madde (b_merdiven) varsa kayıt engellenir
            var eksik = BarthelTaslagi();
            // Removing one item leaves the draft with nine scored items, and the save must then be
            // rejected.
            eksik.Remove("b_merdiven");
            // The rejection is captured as text, so the test continues and can still save valid
            // assessments afterwards.
            string eksikHata = Engellenir(() =>
                app.Kaydet("degerlendirme", Ekle(new Kayit { ["sakin_id"] = sid, ["olcek"] = "barthel", ["tarih"] = Tr.Bugun() }, eksik)));
            app.Dogrula(eksikHata.Length > 0, "Puanlanmamış maddeli Barthel kaydı engellenmeliydi.");

            // 95 puanlık taslak → hafif
            var k95 = BarthelTaslagi(); k95["b_banyo"] = "p5"; k95["b_merdiven"] = "p5"; k95["b_transfer"] = "p15"; k95["b_mobilite"] = "p15"; k95["b_beslenme"] = "p10"; k95["b_giyinme"] = "p10"; k95["b_mesane"] = "p10"; k95["b_tuvalet"] = "p10";
            // The changed items bring the total to 5+5+15+15+10+10+10+10 plus the untouched 5 and
            // 10, which is 95.
            long b2 = app.Kaydet("degerlendirme", Ekle(new Kayit { ["sakin_id"] = sid, ["olcek"] = "barthel", ["tarih"] = Tr.Bugun() }, k95));
            app.Dogrula(app.Bul("degerlendirme", b2).Tam("toplam_puan") == 95, "İkinci Barthel 95 olmalı.");
            // After the second Barthel save, the first record must have `guncel` 0 and the new one
            // 1, so only one current assessment remains per scale.
            app.Dogrula(app.Bul("degerlendirme", b).Tam("guncel") == 0 && app.Bul("degerlendirme", b2).Tam("guncel") == 1, "Yalnızca en yeni değerlendirme güncel kalmalı.");
            // The care level is expected to follow the newest assessment, moving from "ileri" at
            // 50 to "hafif" at 95.
            app.Dogrula(app.Bul("sakin", sid).Metin("bakim_duzeyi") == "hafif", "Barthel 95 → bakım düzeyi \"hafif\" olmalı.");

            // Braden 11 → yüksek risk, 7 gün sonra tekrar
            long b3 = app.Kaydet("degerlendirme", new Kayit
            {
                ["sakin_id"] = sid, ["olcek"] = "braden", ["tarih"] = Tr.Bugun(),
                ["r_duyusal"] = "p2", ["r_nem"] = "p2", ["r_aktivite"] = "p2", ["r_hareket"] = "p2", ["r_beslenme"] = "p2", ["r_surtunme"] = "p1",
            });
            // Braden items sum to 2+2+2+2+2+1 = 11, which the test expects to classify as high
            // risk.
            var braden = app.Bul("degerlendirme", b3);
            // Reloads the resident, because the Braden save is expected to change its positioning
            // and pressure-sore fields.
            sakin = app.Bul("sakin", sid);
            app.Dogrula(braden.Tam("toplam_puan") == 11 && braden.Metin("risk") == "yuksek", "Braden 11 yüksek risk olmalı, bulunan: " + braden.Metin("toplam_puan") + " / " + braden.Metin("risk"));
            // High Braden risk must switch the resident onto positioning follow-up and copy the
            // risk level onto the resident record.
            app.Dogrula(sakin.Tam("pozisyon_takibi") == 1 && sakin.Metin("basi_yarasi_riski") == "yuksek", "Braden ≤ 12 sakini pozisyon takibine almalı.");
            // The next assessment date is passed through `Cb.Gun` before comparison and must equal
            // today plus 7.
            app.Dogrula(Cb.Gun(braden["sonraki_tarih"]) == Gun(7), "Yüksek riskte Braden tekrarı 7 gün sonra olmalı, bulunan: " + braden.Metin("sonraki_tarih"));

            // MNA-SF — BKİ 18 ve toplam 7 → malnütrisyon
            long b4 = app.Kaydet("degerlendirme", new Kayit
            {
                ["sakin_id"] = sid, ["olcek"] = "mna_sf", ["tarih"] = Tr.Bugun(),
                ["n_istah"] = "p1", ["n_kilo"] = "p2", ["n_hareket"] = "p1", ["n_stres"] = "p2", ["n_noro"] = "p1",
                ["boy_cm"] = 160, ["kilo_kg"] = 46,
            });
            var mna = app.Bul("degerlendirme", b4);
            app.Dogrula(mna.Metin("n_bki") == "p0" && mna.Tam("toplam_puan") == 7 && app.Bul("sakin", sid).Metin("beslenme_durumu") == "yuksek",
                "BKİ 18 → madde 0 puan, MNA-SF 7 → malnütrisyon olmalı (bulunan " + mna.Metin("toplam_puan") + ").");
        });

        // Covers bed matching on gender and group, reservation then occupancy, and the
        // licence-capacity limit on admission.
        d.Test("Ruhsat kapasitesi kilidi ve yatak cinsiyet / grup uyumu", app =>
        {
            // The bed is restricted to women, residential service and the elderly group, and
            // starts empty. Every placement attempt below is checked against these fields.
            var yatakId = app.Kaydet("yatak", new Kayit { ["blok"] = "T", ["oda_no"] = "901", ["yatak_no"] = "1", ["cinsiyet"] = "kadin", ["hizmet"] = "yatili", ["grup"] = "yasli", ["durum"] = "bos" });
            var erkek = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Erkek Sakin", ["cinsiyet"] = "erkek", ["hizmet_turu"] = "yatili_yasli", ["odeme_kaynagi"] = "ozel_aile" });
            // Saves with the resident id as the last argument, the same form used later for edits,
            // so only `yatak_id` is set on the existing male resident. The error text must mention
            // "kadın".
            string mesaj = Engellenir(() => app.Kaydet("sakin", new Kayit { ["yatak_id"] = yatakId }, erkek));
            app.Dogrula(mesaj.Contains("kadın", StringComparison.Ordinal),
                "Erkek sakin kadın yatağına atanamamalı, mesaj: " + mesaj);
            // A female resident in the disabled residential service fails only the group rule,
            // which isolates that check from the gender check.
            var engelli = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Engelli Sakin", ["cinsiyet"] = "kadin", ["hizmet_turu"] = "yatili_engelli", ["engel_grubu"] = "zihinsel", ["odeme_kaynagi"] = "bakanlik" });
            app.Dogrula(Engellenir(() => app.Kaydet("sakin", new Kayit { ["yatak_id"] = yatakId }, engelli)).Length > 0, "Engelli sakin yaşlı grubuna ayrılmış yatağa atanamamalı.");

            // Ön kayıt yatağı rezerve eder; kabulle yatak dolar
            var kadin = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Kadın Sakin", ["cinsiyet"] = "kadin", ["hizmet_turu"] = "yatili_yasli", ["odeme_kaynagi"] = "ozel_aile", ["yatak_id"] = yatakId });
            // Creating the resident with the bed already set is expected to put the bed into
            // "rezerve" status before any admission movement.
            app.Dogrula(app.Bul("yatak", yatakId).Metin("durum") == "rezerve", "Ön kayıtlı sakine ayrılan yatak \"rezerve\" olmalı.");

            // Counts residents already counted as in residence, so setting the capacity to exactly
            // this number leaves no free place.
            int dolu = app.Say("sakin", new Kosul { ["hizmet_turu"] = Cb.Yatili, ["durum"] = Cb.Kurumda });
            // Keeps the previous setting so that the end of the test can restore it for the tests
            // that follow.
            string eski = app.Ayar("sektor_ruhsat_kapasitesi_yatili");
            app.AyarYaz("sektor_ruhsat_kapasitesi_yatili", dolu);
            // With the capacity equal to the count, the admission movement must be rejected with a
            // "Ruhsat kapasitesi" message.
            mesaj = Engellenir(() => app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = kadin, ["tur"] = "kabul", ["baslangic"] = Tr.Bugun() }));
            app.Dogrula(mesaj.Contains("Ruhsat kapasitesi", StringComparison.Ordinal),
                "Kapasite doluyken kabul engellenmeli, mesaj: " + mesaj);
            // Raising the capacity by one makes room for exactly this admission.
            app.AyarYaz("sektor_ruhsat_kapasitesi_yatili", dolu + 1);
            app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = kadin, ["tur"] = "kabul", ["baslangic"] = Tr.Bugun() });
            var k = app.Bul("sakin", kadin);
            // Admission is expected to set the resident status to "aktif" and the admission date
            // to today.
            app.Dogrula(k.Metin("durum") == "aktif" && k.Metin("kabul_tarihi") == Tr.Bugun(), "Kabulle sakin \"kurumda\" olmalı, bulunan: " + k.Metin("durum"));
            app.Dogrula(app.Bul("yatak", yatakId).Metin("durum") == "dolu", "Kabulden sonra yatak \"dolu\" olmalı.");

            var ikinci = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test İkinci Kadın", ["cinsiyet"] = "kadin", ["hizmet_turu"] = "yatili_yasli", ["odeme_kaynagi"] = "ozel_aile" });
            // With the bed now "dolu", placing another eligible woman must fail with a message
            // containing "dolu".
            mesaj = Engellenir(() => app.Kaydet("sakin", new Kayit { ["yatak_id"] = yatakId }, ikinci));
            app.Dogrula(mesaj.Contains("dolu", StringComparison.Ordinal),
                "Dolu yatağa ikinci sakin atanamamalı, mesaj: " + mesaj);

            // A departure movement releases the bed. It carries a departure reason in addition to
            // the type and date.
            app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = kadin, ["tur"] = "ayrilis", ["baslangic"] = Tr.Bugun(), ["ayrilis_nedeni"] = "aile_yanina" });
            app.Dogrula(app.Bul("sakin", kadin).Metin("durum") == "ayrildi" && app.Bul("yatak", yatakId).Metin("durum") == "bos",
                "Ayrılışla sakin \"ayrıldı\", yatak \"boş\" olmalı.");

            // Restores the capacity setting read before the test changed it.
            app.AyarYaz("sektor_ruhsat_kapasitesi_yatili", eski);
        });

        // Uses existing active residents and staff instead of creating them, so the test depends
        // on records already in the database.
        d.Test("Kontrollü ilaçta çift onay, stok düşümü ve PRN 24 saat sınırı", app =>
        {
            var sakin = app.Listele("sakin", new Kosul { ["durum"] = "aktif" }, "id ASC", 1).FirstOrDefault();
            app.Dogrula(sakin != null, "Demo verisinde kurumda sakin olmalı.");
            // Takes the first two active staff allowed both to give medication and to co-sign, in
            // id order. They act as giver and second approver.
            var ikili = app.Listele("personel", new Kosul { ["aktif"] = 1, ["ilac_verme_yetkisi"] = 1, ["cift_onay_yetkisi"] = 1 }, "id ASC", 2);
            var bakimci = app.Listele("personel", new Kosul { ["aktif"] = 1, ["ilac_verme_yetkisi"] = 1, ["kadro_grubu"] = "bakim" }, "id ASC", 1).FirstOrDefault();
            // Stops the test early with a clear message when the data lacks the staff the later
            // steps need.
            app.Dogrula(ikili.Count == 2 && bakimci != null, "Çift onay yetkili iki personel ve bir bakım personeli gerekli.");
            var p1 = ikili[0];
            var p2 = ikili[1];

            // Kırmızı reçetede çift onay zorunlu — ikinci onaylayan verilmeden ilaç kaydı engellenir
            long kontrollu = app.Kaydet("ilac_order", new Kayit
            {
                ["sakin_id"] = sakin.Id,
                ["ilac_adi"] = "Test Morfin şurup",
                ["etken_madde"] = "test morfin",
                ["form"] = "surup",
                ["doz"] = 5,
                ["birim"] = "ml",
                ["doz_adet"] = 1,
                ["siklik"] = "gunde_1",
                ["saatler"] = "03:00",
                ["recete_turu"] = "kirmizi",
                ["baslangic"] = Gun(1),
                ["stok_miktar"] = 10,
                ["durum"] = "aktif",
            });
            // `cift_onay_gerekli` is not in the input, so a value of 1 shows it was derived from
            // the red prescription type.
            app.Dogrula(app.Bul("ilac_order", kontrollu).Tam("cift_onay_gerekli") == 1, "Kırmızı reçeteli ilaçta çift onay gerekli olmalı.");
            var simdi = Tr.Simdi();
            // The same `simdi` is used for planned and actual time, keeping these attempts inside
            // any timing tolerance so that only the approval rules are tested.
            string mesaj = Engellenir(() => app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = kontrollu, ["planlanan_zaman"] = simdi, ["uygulama_zamani"] = simdi, ["durum"] = "verildi", ["uygulayan_id"] = p1.Id }));
            app.Dogrula(mesaj.Contains("Çift onay", StringComparison.Ordinal),
                "İkinci onaysız kontrollü ilaç kaydı engellenmeli, mesaj: " + mesaj);
            // Naming the giver as their own second approver must fail with a message containing
            // "farklı".
            mesaj = Engellenir(() => app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = kontrollu, ["planlanan_zaman"] = simdi, ["uygulama_zamani"] = simdi, ["durum"] = "verildi", ["uygulayan_id"] = p1.Id, ["ikinci_onaylayan_id"] = p1.Id }));
            app.Dogrula(mesaj.Contains("farklı", StringComparison.Ordinal),
                "İkinci onaylayan uygulayanla aynı olamaz, mesaj: " + mesaj);

            long u = app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = kontrollu, ["planlanan_zaman"] = simdi, ["uygulama_zamani"] = simdi, ["durum"] = "verildi", ["uygulayan_id"] = p1.Id, ["ikinci_onaylayan_id"] = p2.Id });
            // One administration with `doz_adet` 1 takes the order stock from 10 to 9.
            app.Dogrula(app.Bul("ilac_order", kontrollu).Ondalik("stok_miktar") == 9, "Verilen doz stoktan düşmeli (10 → 9).");

            // Verilmiş doz gerekçesiz iptal edilemez; gerekçeyle iptal stoğa iade eder
            app.Dogrula(Engellenir(() => app.Kaydet("ilac_uygulama", new Kayit { ["durum"] = "iptal" }, u)).Length > 0, "Verilmiş doz gerekçesiz iptal edilememeli.");
            // The same cancellation with a reason succeeds and is expected to return the dose to
            // stock, from 9 back to 10.
            app.Kaydet("ilac_uygulama", new Kayit { ["durum"] = "iptal", ["aciklama"] = "Test: yanlış sakine işaretlendi" }, u);
            app.Dogrula(app.Bul("ilac_order", kontrollu).Ondalik("stok_miktar") == 10, "İptal edilen doz stoğa geri eklenmeli.");

            // Planlanan zamandan 3 saat önce yapılan uygulama toleransın dışındadır ve engellenir
            mesaj = Engellenir(() => app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = kontrollu, ["planlanan_zaman"] = Cb.ZamanFark(3 * 3600), ["uygulama_zamani"] = simdi, ["durum"] = "verildi", ["uygulayan_id"] = bakimci.Id, ["ikinci_onaylayan_id"] = p2.Id }));
            app.Dogrula(mesaj.Contains("Erken", StringComparison.Ordinal),
                "Toleransın dışındaki erken uygulama engellenmeli, mesaj: " + mesaj);

            // PRN emrinde son 24 saatte en fazla prn_max_24s doz; limit aşılınca kayıt engellenir
            long prn = app.Kaydet("ilac_order", new Kayit
            {
                ["sakin_id"] = sakin.Id,
                ["ilac_adi"] = "Test Parasetamol PRN",
                ["etken_madde"] = "test parasetamol",
                ["form"] = "tablet",
                ["doz"] = 500,
                ["birim"] = "mg",
                ["siklik"] = "prn",
                ["prn_max_24s"] = 2,
                ["prn_min_aralik_saat"] = 0,
                ["stok_miktar"] = 10,
                ["durum"] = "aktif",
            });
            // Records two doses five and two hours ago, both within the last 24 hours, which uses
            // up the limit of 2. A minimum interval of 0 keeps the spacing rule from interfering.
            foreach (int saatOnce in new[] { 5, 2 })
                app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = prn, ["durum"] = "verildi", ["uygulama_zamani"] = Cb.ZamanFark(-saatOnce * 3600), ["uygulayan_id"] = bakimci.Id, ["prn_neden"] = "Test ağrı" });
            // A third dose now would be the third in 24 hours and must be rejected with a message
            // containing "24 saat".
            mesaj = Engellenir(() => app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = prn, ["durum"] = "verildi", ["uygulama_zamani"] = simdi, ["uygulayan_id"] = bakimci.Id, ["prn_neden"] = "Test ağrı" }));
            app.Dogrula(mesaj.Contains("24 saat", StringComparison.Ordinal),
                "PRN 24 saat sınırı aşılınca kayıt engellenmeli, mesaj: " + mesaj);
            // The same third dose is accepted when an `aciklama` is supplied. The record must then
            // carry `limit_asimi` = 1.
            long limit = app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = prn, ["durum"] = "verildi", ["uygulama_zamani"] = simdi, ["uygulayan_id"] = p1.Id, ["prn_neden"] = "Test ağrı", ["aciklama"] = "Hekim telefonla ek doz onayı verdi" });
            app.Dogrula(app.Bul("ilac_uygulama", limit).Tam("limit_asimi") == 1, "Gerekçeli limit aşımı işaretlenmeli.");
            // Three given PRN doses of one unit each take the stock from 10 to 7, including the
            // one over the limit.
            app.Dogrula(app.Bul("ilac_order", prn).Ondalik("stok_miktar") == 7, "Üç PRN dozu stoktan düşmeli (10 → 7).");
        });

        // Sets its own calculation settings so the day counts and amounts below do not depend on
        // earlier configuration.
        d.Test("Bakanlık hak edişi (izin limiti, hastane günü) ve kıst aile tahakkuku (izin indirimi) gün hesabı", app =>
        {
            // With a divisor of 30, a monthly fee of 30000 gives a daily rate of 1000, and every
            // expected amount below is derived from that rate.
            const int pay = 30000;

            // Hesap ayarları bu testte kendi değerleriyle sınanır
            foreach (var (ad, deger) in new[] { ("gun_bolen", 30), ("izin_indirim_esik_gun", 15), ("izin_indirim_orani", 50), ("ayrilis_gunu_dahil", 0) })
                app.AyarYaz($"sektor_{ad}", deger);
            // Uses the month three months back, so every date in the scenario lies in a closed
            // past month.
            string bas = AyBasi(3);
            string son = Cb.AySonu(bas);
            // `ay` is the length of that month. Admission on day 11 leaves `ay - 10` days, for
            // example 21 in a 31-day month.
            int ay = DateTime.DaysInMonth(Cb.TarihCoz(bas).Year, Cb.TarihCoz(bas).Month);
            long sid = app.Kaydet("sakin", new Kayit
            {
                ["ad_soyad"] = "Test Hak Ediş Sakini",
                ["cinsiyet"] = "erkek",
                ["hizmet_turu"] = "gunduzlu_engelli",
                ["engel_grubu"] = "bedensel",
                ["odeme_kaynagi"] = "bakanlik",
                ["bakanlik_karar_no"] = "TEST-1",
                ["bakanlik_karar_tarihi"] = AyGunu(bas, 11),
            });
            app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "kabul", ["baslangic"] = AyGunu(bas, 11) });
            // Leave from day 13 to day 21 spans 9 calendar days. The test expects 8 of them to be
            // counted as leave.
            app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "izin", ["baslangic"] = AyGunu(bas, 13), ["bitis"] = AyGunu(bas, 21) });   // 9 gün
            // Hospital from day 22 to day 25 spans 4 calendar days. The test expects 3 to be
            // counted.
            app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "hastane", ["baslangic"] = AyGunu(bas, 22), ["bitis"] = AyGunu(bas, 25) });  // 4 gün

            var sakinK = app.Bul("sakin", sid);
            var satir = Cb.HakedisSatir(app, sakinK, bas, son, new HakedisParametre(5, 0, pay, 30));
            // Payable days are total minus leave minus hospital plus 5 paid leave days. In a
            // 31-day month this gives 21 - 8 - 3 + 5 = 15, which is 15000 at the daily rate of
            // 1000.
            int toplam = ay - 10, izin = 8, hastane = 3, odIzin = 5, odenebilir = toplam - izin - hastane + odIzin;
            app.Dogrula(satir.Toplam == toplam && satir.Izin == izin && satir.Hastane == hastane, $"Gün dökümü {toplam}/{izin}/{hastane} olmalı, bulunan: {satir.Toplam}/{satir.Izin}/{satir.Hastane}");
            app.Dogrula(satir.OdIzin == odIzin && satir.Odenebilir == odenebilir, $"Ödenebilir gün {odenebilir} olmalı (5 izin günü ödenir), bulunan: {satir.Odenebilir}");
            // The amount must equal payable days × 1000 within one cent, and the row must contain
            // no errors.
            app.Dogrula(Math.Abs(satir.Tutar - odenebilir * 1000m) < 0.01m && satir.Hatalar.Count == 0, "Hak ediş tutarı " + (odenebilir * 1000) + " olmalı, bulunan: " + satir.Tutar);

            // Yıllık izin limiti aşıldığında uyarı çıkar
            app.Dogrula(satir.Uyarilar.Any(x => x.Contains("izin limiti", StringComparison.Ordinal)), "Yıllık izin limiti aşımı uyarısı verilmeli.");

            // Çakışan hareket engellenir
            string hata = string.Empty;
            // Leave from day 20 to day 23 overlaps both the earlier leave and the hospital stay,
            // so the save must fail with a message containing "çakışıyor".
            try { app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "izin", ["baslangic"] = AyGunu(bas, 20), ["bitis"] = AyGunu(bas, 23) }); }
            catch (Hata x) { hata = x.Message; }
            app.Dogrula(hata.Contains("çakışıyor", StringComparison.Ordinal), "Çakışan izin / hastane hareketi engellenmeli.");

            // Karar numarası olmayan sakinde satır hatalı sayılır
            app.Db.Guncelle("sakin", new Kayit { ["bakanlik_karar_no"] = null }, sid);
            // Recomputes the row without a `HakedisParametre`, and it must now report at least one
            // error.
            app.Dogrula(Cb.HakedisSatir(app, app.Bul("sakin", sid), bas, son).Hatalar.Count > 0, "Karar numarası olmayan sakin satırı hatalı sayılmalı.");

            // —— Aile tahakkuku: kıst ay, eşiği aşan izinde indirim ——
            long ail = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Kıst Sakini", ["cinsiyet"] = "kadin", ["hizmet_turu"] = "gunduzlu_yasli", ["odeme_kaynagi"] = "ozel_aile", ["aylik_ucret"] = pay });
            app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = ail, ["tur"] = "kabul", ["baslangic"] = AyGunu(bas, 11) });
            // Leave from day 12 to day 28 spans 17 calendar days, above the 15-day threshold set
            // at the start of the test.
            app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = ail, ["tur"] = "izin", ["baslangic"] = AyGunu(bas, 12), ["bitis"] = AyGunu(bas, 28) }); // 17 gün
            var tah = Cb.AileTahakkukSatir(app, app.Bul("sakin", ail), bas, son);

            int kalinan = ay - 10;
            // The full amount for the days stayed is days × 1000, for example 21000 in a 31-day
            // month.
            decimal tam = kalinan * 1000m;
            app.Dogrula(tah != null && !tah.Tam && tah.Kalinan == kalinan, $"Kıst gün {kalinan} olmalı.");
            var izinK = tah.Kalemler.Where(k => k.Metin("hizmet") == "izin_indirimi").ToList();
            // Expects exactly one leave-discount line of 1 × -500, which is 50 percent of the 1000
            // daily rate.
            app.Dogrula(izinK.Count == 1 && izinK[0].Tam("miktar") == 1 && Math.Abs(izinK[0].Ondalik("birim_fiyat") + 500m) < 0.01m, "İzin indirimi 1 gün × -500 olmalı.");
            app.Dogrula(Math.Abs(tah.Toplam - (tam - 500m)) < 0.01m, "Aile tahakkuku " + (tam - 500m) + " olmalı, bulunan: " + tah.Toplam);

            // Onaylanan tahakkuk cariye borç olarak yazılır; aynı sakin ve dönem için ikinci tahakkuk engellenir
            long t = app.Kaydet("tahakkuk", new Kayit { ["tur"] = "aile_aylik", ["donem_bas"] = bas, ["sakin_id"] = ail, ["duzenleme_tarihi"] = Tr.Bugun(), ["kdv_orani"] = 10, ["durum"] = "taslak" }, kalemler: tah.Kalemler);
            // Only the status is updated to "onayli". The steps after this check the effects of
            // approval.
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onayli" }, t);
            var tkv = app.Bul("tahakkuk", t);
            // At 10 percent VAT the expected total is `(tam - 500) × 1.10`, rounded to 2 decimals.
            // For 21000 - 500 = 20500 this gives 22550.
            app.Dogrula(Math.Abs(tkv.Ondalik("genel_toplam") - Cb.Yuvarla((tam - 500m) * 1.10m, 2)) < 0.01m, "KDV dahil toplam yanlış: " + tkv.Metin("genel_toplam"));
            // The account balance must equal the approved grand total, so approval is expected to
            // post one debit of that amount.
            app.Dogrula(Math.Abs(Cb.Bakiye(app, ail, "bakim_cari") - tkv.Ondalik("genel_toplam")) < 0.01m, "Onaylanan tahakkuk cariye borç yazılmalı.");
            string dk = string.Empty;
            // A second draft for the same resident and start date must fail with "mükerrer", even
            // though its single line differs from the first accrual.
            try { app.Kaydet("tahakkuk", new Kayit { ["tur"] = "aile_aylik", ["donem_bas"] = bas, ["sakin_id"] = ail, ["duzenleme_tarihi"] = Tr.Bugun(), ["durum"] = "taslak" }, kalemler: [new Kayit { ["hizmet"] = "diger", ["aciklama"] = "Mükerrer", ["miktar"] = 1, ["birim_fiyat"] = 10 }]); }
            catch (Hata x) { dk = x.Message; }
            app.Dogrula(dk.Contains("mükerrer", StringComparison.Ordinal), "Aynı sakin ve dönem için ikinci aile tahakkuku engellenmeli.");
            app.Dogrula(Cb.DonemKilitli(app, bas), "Onaylı aile tahakkuku dönemi kilitlemeli.");

            // Tam tahsilatla tahakkuk kapanır
            app.Kaydet("cari_hareket", new Kayit { ["tur"] = "tahsilat", ["tarih"] = Tr.Bugun(), ["sakin_id"] = ail, ["tutar"] = tkv.Ondalik("genel_toplam") });
            app.Dogrula(app.Bul("tahakkuk", t).Metin("durum") == "odendi", "Tam tahsilatla tahakkuk \"ödendi\" olmalı (en eski açık tahakkuka bağlanır).");
        });

        d.Test("Emanet para eksiye düşemez; eşik üstü harcamada tanık zorunlu; cari hareket değiştirilemez", app =>
        {
            long sid = app.Kaydet("sakin", new Kayit { ["ad_soyad"] = "Test Emanet Sakini", ["cinsiyet"] = "erkek", ["hizmet_turu"] = "yatili_yasli", ["odeme_kaynagi"] = "ozel_aile" });
            // Takes the first two active staff in id order, one as the person handling the money
            // and one as the witness.
            var p = app.Listele("personel", new Kosul { ["aktif"] = 1 }, "id ASC", 2);
            var p1 = p[0];
            var p2 = p[1];

            app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_yatirma", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["tutar"] = 1000, ["odeme_yontemi"] = "nakit" });
            app.Dogrula(Math.Abs(Cb.Bakiye(app, sid, "emanet_para") - 1000m) < 0.01m, "Emanet bakiyesi 1000 olmalı.");

            // Spending 1200 against a balance of 1000 must fail with "eksiye", even though a valid
            // witness is given.
            string hata = Engellenir(() => app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_harcama", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["tutar"] = 1200, ["islem_yapan_id"] = p1.Id, ["tanik_id"] = p2.Id, ["aciklama"] = "Test" }));
            app.Dogrula(hata.Contains("eksiye", StringComparison.Ordinal), "Bakiyeyi aşan harcama engellenmeli, mesaj: " + hata);

            // Eşik üstü harcamada tanık zorunlu
            hata = Engellenir(() => app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_harcama", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["tutar"] = 600, ["islem_yapan_id"] = p1.Id, ["aciklama"] = "Test" }));
            app.Dogrula(hata.Contains("tanık", StringComparison.Ordinal), "Eşik üstü harcamada tanık zorunlu olmalı, mesaj: " + hata);
            // Using the same person as both actor and witness must fail with "farklı".
            hata = Engellenir(() => app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_harcama", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["tutar"] = 600, ["islem_yapan_id"] = p1.Id, ["tanik_id"] = p1.Id, ["aciklama"] = "Test" }));
            app.Dogrula(hata.Contains("farklı", StringComparison.Ordinal), "Tanık işlemi yapandan farklı olmalı, mesaj: " + hata);

            long h = app.Kaydet("cari_hareket", new Kayit { ["tur"] = "emanet_harcama", ["tarih"] = Tr.Bugun(), ["sakin_id"] = sid, ["tutar"] = 600, ["harcama_kalemi"] = "kiyafet", ["islem_yapan_id"] = p1.Id, ["tanik_id"] = p2.Id, ["aciklama"] = "Test kıyafet" });
            // The valid 600 spend leaves 1000 - 600 = 400.
            app.Dogrula(Math.Abs(Cb.Bakiye(app, sid, "emanet_para") - 400m) < 0.01m, "Harcamadan sonra bakiye 400 olmalı.");

            // Kaydedilmiş hareketin tutarı değiştirilemez
            hata = Engellenir(() => app.Kaydet("cari_hareket", new Kayit { ["tutar"] = 100 }, h));
            app.Dogrula(hata.Length > 0, "Kaydedilmiş cari hareketin tutarı değiştirilememeli.");
            // Editing only the description of the same movement is expected to succeed. Any
            // exception here fails the test.
            app.Kaydet("cari_hareket", new Kayit { ["aciklama"] = "Test kıyafet (fiş dosyada)" }, h); // sadece açıklama düzenlenebilir
        });

        d.Test("Kritik vital işaretlenir; kurumda gelişen bası yarası ve düşme takip görevi açar", app =>
        {
            // Date strings are `yyyy-MM-dd`, so an ordinal comparison matches date order. This
            // picks the first active resident admitted at least five days ago.
            var sakin = app.Listele("sakin", new Kosul { ["durum"] = "aktif" }, "id ASC").FirstOrDefault(s => !s.Bos("kabul_tarihi") && string.CompareOrdinal(s.Metin("kabul_tarihi"), Gun(-5)) <= 0);
            app.Dogrula(sakin != null, "Kabulü 5 günden eski kurumda sakin olmalı.");
            long sid = sakin.Id;

            // Sistolik 185 kritik, ateş 38,2 uyarı düzeyinde işaretlenir
            long vital = app.Kaydet("bakim_kaydi", new Kayit { ["sakin_id"] = sid, ["tur"] = "vital", ["zaman"] = Tr.Simdi(), ["sistolik"] = 185, ["diastolik"] = 95, ["nabiz"] = 80 });
            var vk = app.Bul("bakim_kaydi", vital);
            app.Dogrula(vk.Metin("uyari_seviyesi") == "kritik" && vk.Metin("uyari_metni").Contains("Sistolik", StringComparison.Ordinal), "Sistolik 185 kritik işaretlenmeli, bulunan: " + vk.Metin("uyari_seviyesi"));
            // A temperature of 38.2 on its own must produce level "uyari".
            long atesKay = app.Kaydet("bakim_kaydi", new Kayit { ["sakin_id"] = sid, ["tur"] = "vital", ["zaman"] = Tr.Simdi(), ["ates"] = 38.2m });
            app.Dogrula(app.Bul("bakim_kaydi", atesKay).Metin("uyari_seviyesi") == "uyari", "Ateş 38,2 uyarı düzeyinde olmalı.");

            // Yeni bölgede evre 3 yara orta ciddiyette olay taslağı açar
            int oncesi = app.Say("olay_kaydi", new Kosul { ["sakin_id"] = sid, ["tur"] = "basi_yarasi_gelisimi" });
            app.Kaydet("bakim_kaydi", new Kayit { ["sakin_id"] = sid, ["tur"] = "yara_bakim", ["zaman"] = Tr.Simdi(), ["yara_bolge"] = "Test sol topuk", ["yara_evre"] = "evre_3" });
            var olay = app.Listele("olay_kaydi", new Kosul { ["sakin_id"] = sid, ["tur"] = "basi_yarasi_gelisimi" }, "id DESC", 1).FirstOrDefault();
            // Exactly one new incident with severity "orta" must appear for a stage 3 wound in a
            // region that has not been recorded before.
            app.Dogrula(app.Say("olay_kaydi", new Kosul { ["sakin_id"] = sid, ["tur"] = "basi_yarasi_gelisimi" }) == oncesi + 1 && olay?.Metin("ciddiyet") == "orta", "Yeni bölgedeki evre 3 yara için orta ciddiyette olay taslağı açılmalı.");
            // Aynı bölge isim farkıyla (büyük/küçük harf, fazla boşluk) yinelenirse mükerrer sayılır
            app.Kaydet("bakim_kaydi", new Kayit { ["sakin_id"] = sid, ["tur"] = "yara_bakim", ["zaman"] = Tr.Simdi(), ["yara_bolge"] = "test SOL topuk", ["yara_evre"] = "evre_3" });
            app.Dogrula(app.Say("olay_kaydi", new Kosul { ["sakin_id"] = sid, ["tur"] = "basi_yarasi_gelisimi" }) == oncesi + 1, "Aynı bölgenin takip kaydı yeni olay açmamalı.");

            // Düşmeden sonra Morse görevi; aileye bildirilmeyen olay takip listesine düşer
            app.Kaydet("olay_kaydi", new Kayit { ["sakin_id"] = sid, ["olay_zamani"] = Cb.ZamanFark(-3 * 3600), ["tur"] = "dusme", ["ciddiyet"] = "hafif", ["aciklama"] = "Test düşme" });
            // Filters the follow-up list to this resident, because the list covers all residents.
            var takip = Cb.TakipListesi(app).Where(x => x.Sakin == sid).ToList();
            app.Dogrula(takip.Any(x => x.Metin.Contains("Morse", StringComparison.Ordinal)), "Düşmeden sonra Morse yeniden değerlendirme görevi listelenmeli.");
            app.Dogrula(takip.Any(x => x.Metin.Contains("aileye bildirilmedi", StringComparison.Ordinal)), "Aileye bildirilmeyen olay (2 saat geçti) listelenmeli.");

            // Kök neden ve önlem yoksa olay kapatılamaz
            string hata = string.Empty;
            // `olay` was read after the wound save, so this tries to close that incident. The
            // error message must mention "kök neden".
            try { app.Kaydet("olay_kaydi", new Kayit { ["durum"] = "kapandi" }, olay!.Id); }
            catch (Hata d2) { hata = d2.Message; }
            app.Dogrula(hata.Contains("kök neden", StringComparison.Ordinal), "Kök neden ve önlem yazılmadan olay kapatılamamalı.");
        });
    }
}
