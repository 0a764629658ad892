/*
 * Adds one care-home sector to the shared interface framework. It supplies a branding record, the
 * login-screen texts, and a Davranislar method that registers, table by table, computed fields,
 * save and delete hooks, row colours, detail panels, dashboard cards, reports, printable documents
 * and pages on the Davranis object it receives. Most hook bodies only pass the record, its earlier
 * state and the app to static helpers. A "before" hook receives the record and returns what is
 * saved; an "after" hook runs once it is stored. EkranSenaryolari lists screens to open against
 * demo data, and it adds two of them only when matching rows exist.
 */
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace BrameLor;

/// <summary>
/// ÇınarBakım'ın kendi hükümleri: o sektöre has tablo davranışları, kayıt kapıları, sayfalar ve
/// belgeler.
/// </summary>
public sealed class BrameLorSektoru : ArayuzSektoru
{
    /// <summary>
    /// Branding shown by the framework. Each GirisMaddeleri entry holds a short key and a line of
    /// text, separated by a pipe.
    /// </summary>
    public override Marka Marka { get; } =
        new()
        {
            Ad = "ÇınarBakım",
            AsciiAd = "BrameLor",
            UrunKodu = "CB",
            Sektor = "Özel Huzurevleri, Yaşlı Bakım ve Engelli Bakım Merkezleri",
            Slogan = "Sakin dosyası, tablet ilaç turu, bakım kayıtları ve hak ediş tek yerde",
            Renk = "#3d6b4f",
            Ikon = "yaprak",
            Surum = "1.0.0",
            GirisMaddeleri =
            [
                "kullanicilar|Sakin kabulü, yatak uyumu ve ruhsat kapasitesi kilidi",
                "nabiz|Barthel, Morse, Braden ve MNA-SF ile bakım düzeyi ve risk takibi",
                "saglik|Tablet ilaç turu: PIN, çift onay, PRN sınırı ve stok uyarısı",
                "kalp|Vardiya bakım turu, kritik vital uyarısı ve olay kaydı",
                "hesap|Devamdan aile tahakkuku, bakanlık hak edişi ve emanet para"
            ]
        };

    /// <summary>Giriş ekranı metinleri sektöre göre gelir.</summary>
    public override string GirisBasligi => "Sakin dosyası, ilaç turu, bakım kaydı ve hak ediş tek ekranda.";
    public override string SektorSatiri => "Huzurevi, Yaşlı ve Engelli Bakım Programı";
    public override string FirmaEtiketi => "Kurum";
    public override string FirmaOrnegi => "Örn. Çınaraltı Huzurevi ve Bakım Merkezi";
    public override string DemoFirmaAdi => "Çınaraltı Huzurevi ve Bakım Merkezi";

    /// <summary>
    /// Only registers callbacks on the given Davranis and runs none of them here. Each KaydetOnce
    /// lambda returns the record to be stored, as the yakin hook does by returning y after editing
    /// it.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // =====================================================================================
        // sakin — hesaplanan alanlar, kayıt kapıları ve yatak durumu
        // =====================================================================================
        d.Sanal("sakin", "yas", (k, _) => Cb.Yas(k["dogum_tarihi"]));
        // Balance fields are computed only for the listed roles. For any other user the lambda
        // returns null instead of calling Cb.Bakiye, so the field carries no number at all.
        d.Sanal("sakin", "cari_bakiye", (k, app) =>
            Cb.Rol(app, "muhasebe") ? Cb.Bakiye(app, k.Id, "bakim_cari", 0) : null);
        d.Sanal("sakin", "emanet_bakiye", (k, app) =>
            Cb.Rol(app, "muhasebe", "sosyal") ? Cb.Bakiye(app, k.Id, "emanet_para", 0) : null);

        d.KaydetOnce("sakin", (k, eski, app, kalemler) => Cb.SakinOnce(k, eski, app));
        // Passes both the bed now on the record and the one on the earlier version (0 for a new
        // record), so a resident moving from one bed to another gets both beds handed to the
        // helper.
        d.KaydetSonra("sakin", (k, eski, app, _) => Cb.YatakDurumYenile(app, k.Tam("yatak_id"), eski?.Tam("yatak_id") ?? 0));
        d.SilOnce("sakin", (k, app) => Cb.SakinSilOnce(k, app));
        // After a delete, only the bed the removed record pointed to is passed on.
        d.SilSonra("sakin", (k, app) => Cb.YatakDurumYenile(app, k.Tam("yatak_id")));
        d.DetayEk("sakin", (k, app) => CbArayuz.SakinDetay(k, app));
        // A null result leaves the row in its default colour. Both "ayrildi" and "vefat" share
        // grey.
        d.SatirRengi("sakin", (k, _) => k.Metin("durum") switch
        {
            "izinde" => "sari",
            "hastanede" => "mavi",
            "ayrildi" or "vefat" => "gri",
            _ => null
        });

        // =====================================================================================
        // yakin — vasi alanları ve tek birincil iletişim
        // =====================================================================================
        d.KaydetOnce("yakin", (y, eski, app, _) =>
        {
            // Court fields are wiped whenever the relation is not "vasi", so a relative changed
            // away from guardian keeps no leftover court data.
            if (y.Metin("yakinlik") != "vasi")
                foreach (var e in new[] { "vasi_karar_no", "vasi_mahkeme", "vasi_karar_tarihi", "vasi_gozden_gecirme" })
                    y[e] = null;
            // Keeps one primary contact per resident: when this row is marked primary, every other
            // relative of the same resident is unflagged first. On an update the row's own id is
            // excluded. On a new row eski is null, the id filter becomes 0, and all existing rows
            // of that resident are cleared before the new one is stored.
            if (!y.Bos("birincil_iletisim") && !y.Bos("sakin_id"))
                app.Db.Sorgu("UPDATE `yakin` SET `birincil_iletisim` = 0 WHERE `sakin_id` = ? AND `id` <> ?",
                    y.Tam("sakin_id"), eski?.Id ?? 0);
            return y;
        });
        // A visit ban outranks the active flag: a banned relative is red even when inactive.
        d.SatirRengi("yakin", (k, _) => k.Bool("ziyaret_yasakli") ? "kirmizi" : k.Bool("aktif") ? null : "gri");

        // =====================================================================================
        // yatak — mevcut sakin, silme kilidi ve durum rengi
        // =====================================================================================
        d.Sanal("yatak", "mevcut_sakin", (k, app) =>
        {
            // Only the lowest-id resident with a status in Cb.KurumdaVeOnKayit counts. A
            // pre-registered one is shown as the name followed by " (ön kayıt)".
            var s = app.Listele("sakin", new Kosul { ["yatak_id"] = k.Id, ["durum"] = Cb.KurumdaVeOnKayit },
                "id ASC", 1).FirstOrDefault();
            return s == null ? null : s.Metin("ad_soyad") + (s.Metin("durum") == "on_kayit" ? " (ön kayıt)" : "");
        });
        d.KaydetOnce("yatak", (k, eski, app, _) => Cb.YatakOnce(k, eski, app));
        // Deletion is refused while any resident row, in any status, still points at the bed, and
        // the message suggests closing it instead. The discard assignment lets the throw
        // expression sit inside an expression lambda.
        d.SilOnce("yatak", (k, app) =>
            _ = app.Say("sakin", new Kosul { ["yatak_id"] = k.Id }) > 0
                ? throw new Hata("Bu yatağa bağlı sakin kaydı var; yatak silinemez (\"Kapalı\" yapın).") : 0);
        d.SatirRengi("yatak", (k, _) => k.Metin("durum") switch
        {
            "bakimda" or "kapali" => "gri",
            "bos" => "yesil",
            _ => null
        });

        // =====================================================================================
        // degerlendirme — sakinin güncel kaydı ve risk rengi
        // =====================================================================================
        d.KaydetOnce("degerlendirme", (k, eski, app, _) => Cb.DegerlendirmeOnce(k, eski, app));
        d.KaydetSonra("degerlendirme", (k, eski, app, _) => Cb.DegerlendirmeSonra(k, eski, app));
        // After a delete the helper is called with the removed row's resident and scale.
        d.SilSonra("degerlendirme", (k, app) => Cb.DegerlendirmeGuncelYenile(app, k.Tam("sakin_id"), k.Metin("olcek")));
        // High or very high risk is red even on a row that is no longer current. Other rows that
        // are not current are grey.
        d.SatirRengi("degerlendirme", (k, _) =>
            k.Metin("risk") is "yuksek" or "cok_yuksek" ? "kirmizi" : k.Bool("guncel") ? null : "gri");

        // =====================================================================================
        // ilac_order — kayıt kapıları ve kalan gün uyarısı
        // =====================================================================================
        d.KaydetOnce("ilac_order", (k, eski, app, _) => Cb.OrderOnce(k, eski, app));
        d.KaydetSonra("ilac_order", (k, eski, app, _) => Cb.OrderSonra(k, eski, app));
        d.SilOnce("ilac_order", (k, app) => Cb.OrderSilOnce(k, app));
        d.DetayEk("ilac_order", (k, app) => CbArayuz.OrderDetay(k, app));
        // Orders that are not active are grey. Active ones with kalan_gun of 7 or less turn
        // yellow: 7 gives yellow, 8 gives no colour. A null kalan_gun does not match the pattern
        // and gets no colour.
        d.SatirRengi("ilac_order", (k, _) =>
            k.Metin("durum") != "aktif" ? "gri" : k.TamVeyaNull("kalan_gun") is <= 7 ? "sari" : null);

        // =====================================================================================
        // ilac_uygulama — kayıt kapıları ve gecikme rengi
        // =====================================================================================
        d.KaydetOnce("ilac_uygulama", (k, eski, app, _) => Cb.UygulamaOnce(k, eski, app));
        d.KaydetSonra("ilac_uygulama", (k, eski, app, _) => Cb.UygulamaSonra(k, eski, app));
        // Arms are tried in order. A planned dose whose planned time is more than two hours before
        // now is red: planned at 08:00 and checked at 10:30, it is red. Statuses in Cb.Gerekceli
        // and late doses are yellow. A status that could match more than one arm takes the first
        // one.
        d.SatirRengi("ilac_uygulama", (k, _) => k.Metin("durum") switch
        {
            "atlandi" or "stok_yok" => "kirmizi",
            "planli" when !k.Bos("planlanan_zaman") && Cb.ZamanCoz(k["planlanan_zaman"]) < Saat.Simdi.AddHours(-2) => "kirmizi",
            var durum when Cb.Gerekceli.Contains(durum) || durum == "gec_verildi" => "sari",
            "iptal" or "izinde_hastanede" => "gri",
            _ => null
        });

        // =====================================================================================
        // bakim_kaydi — kritik vital kırmızı, uyarı sarı, okunmamış devir notu mavi
        // =====================================================================================
        d.KaydetOnce("bakim_kaydi", (k, eski, app, _) => Cb.BakimOnce(k, eski, app));
        d.KaydetSonra("bakim_kaydi", (k, eski, app, _) => Cb.BakimSonra(k, eski, app));
        // The warning level is checked before the handover check, so an unread handover note with
        // a critical vital is red, not blue.
        d.SatirRengi("bakim_kaydi", (k, _) => k.Metin("uyari_seviyesi") switch
        {
            "kritik" => "kirmizi",
            "uyari" => "sari",
            _ => k.Metin("tur") == "devir_notu" && !k.Bool("okundu") ? "mavi" : null
        });

        // =====================================================================================
        // olay_kaydi — ağır olay ve aileye bildirilmemiş olay kırmızı
        // =====================================================================================
        d.KaydetOnce("olay_kaydi", (k, eski, app, _) => Cb.OlayOnce(k, eski, app));
        d.KaydetSonra("olay_kaydi", (k, eski, app, _) => Cb.OlaySonra(k, eski, app));
        d.SilOnce("olay_kaydi", (k, app) => Cb.OlaySilOnce(k, app));
        d.DetayEk("olay_kaydi", (k, app) => CbArayuz.OlayDetay(k, app));
        // Closed incidents get no colour. Open ones are red when the severity is agir or olum, or
        // when a resident is linked but no family notification time is set. Every other open
        // incident is yellow.
        d.SatirRengi("olay_kaydi", (k, _) => k.Metin("durum") == "kapandi" ? null
            : k.Metin("ciddiyet") is "agir" or "olum" || (k.Bos("aileye_bildirim_zamani") && !k.Bos("sakin_id")) ? "kirmizi" : "sari");

        // =====================================================================================
        // devam_hareket — açık izin/hastane ve gecikmiş bakanlık bildirimi
        // =====================================================================================
        d.KaydetOnce("devam_hareket", (k, eski, app, _) => Cb.DevamOnce(k, eski, app));
        d.KaydetSonra("devam_hareket", (k, eski, app, _) => Cb.DevamSonra(k, eski, app));
        d.SilOnce("devam_hareket", (k, app) => Cb.DevamSilOnce(k, app));
        d.SilSonra("devam_hareket", (k, app) => Cb.DevamSilSonra(k, app));
        // An open leave or hospital stay (empty bitis) is yellow before the notification check
        // runs. Otherwise a row with a deadline but no ministry notification date is red.
        d.SatirRengi("devam_hareket", (k, _) =>
            k.Metin("tur") is "izin" or "hastane" && k.Bos("bitis") ? "sari" :
            !k.Bos("bildirim_son_tarih") && k.Bos("bakanliga_bildirim_tarihi") ? "kirmizi" : null);

        // =====================================================================================
        // personel — hesaplanan PIN alanı
        // =====================================================================================
        d.Sanal("personel", "pin_var", (k, _) => k.Bos("pin_hash") ? 0 : 1);
        d.KaydetOnce("personel", (k, eski, app, _) => Cb.PersonelOnce(k, eski, app));
        d.SilOnce("personel", (k, app) => Cb.PersonelSilOnce(k, app));
        d.SatirRengi("personel", (k, _) => k.Bool("aktif") ? null : "gri");

        // =====================================================================================
        // tahakkuk — varsayılanlar, kalemli kayıt ve vade rengi
        // =====================================================================================
        d.Varsayilan("tahakkuk", "donem_bas", _ => Tr.AyBasi());
        // The VAT rate comes from the sector settings, with 10 passed as the fallback.
        d.Varsayilan("tahakkuk", "kdv_orani", app => app.SektorAyar("kdv_orani", 10));
        // Only this hook passes the line items (kal) to its helper. The other tables ignore that
        // argument.
        d.KaydetOnce("tahakkuk", (k, eski, app, kal) => Cb.TahakkukOnce(k, eski, app, kal));
        d.KaydetSonra("tahakkuk", (k, eski, app, _) => Cb.TahakkukSonra(k, eski, app));
        d.SilOnce("tahakkuk", (k, app) => Cb.TahakkukSilOnce(k, app));
        // Cancelled is grey. Approved or partly paid with a due date before today is red, and a
        // draft is yellow. Dates are compared as text with CompareOrdinal, so vade_tarihi and
        // Tr.Bugun() have to share the same sortable form.
        d.SatirRengi("tahakkuk", (k, app) =>
            k.Metin("durum") == "iptal" ? "gri" :
            k.Metin("durum") is "onayli" or "kismi_odendi" && !k.Bos("vade_tarihi")
                && string.CompareOrdinal(k.Metin("vade_tarihi"), Tr.Bugun()) < 0 ? "kirmizi" :
            k.Metin("durum") == "taslak" ? "sari" : null);

        // =====================================================================================
        // cari_hareket — kayıt kapıları
        // =====================================================================================
        d.KaydetOnce("cari_hareket", (k, eski, app, _) => Cb.CariOnce(k, eski, app));
        d.KaydetSonra("cari_hareket", (k, eski, app, _) => Cb.CariSonra(k, eski, app));
        // Rows whose borc is zero or less are green.
        d.SatirRengi("cari_hareket", (k, _) => k.Ondalik("borc") <= 0 ? "yesil" : null);

        // =====================================================================================
        // belge_takip — hesaplanan kalan gün ve durum
        // =====================================================================================
        d.Sanal("belge_takip", "kalan_gun", (k, _) =>
            k.Bos("gecerlilik_bitis") ? null : Cb.GunFark(Tr.Bugun(), k["gecerlilik_bitis"]));
        d.Sanal("belge_takip", "durum", (k, _) => Cb.BelgeDurum(k));
        d.KaydetOnce("belge_takip", (k, eski, app, _) => Cb.BelgeOnce(k, eski, app));
        d.KaydetSonra("belge_takip", (k, eski, app, _) => Cb.BelgeSonra(k, eski, app));
        // Renewed documents are grey whatever their dates. Otherwise Cb.BelgeDurum's result picks
        // red for "suresi_doldu" or "eksik" and yellow for "yaklasan".
        d.SatirRengi("belge_takip", (k, _) => k.Bool("yenilendi") ? "gri" :
            Cb.BelgeDurum(k) is "suresi_doldu" or "eksik" ? "kirmizi" : Cb.BelgeDurum(k) == "yaklasan" ? "sari" : null);

        // =====================================================================================
        // Pano kartları ve raporlar
        // =====================================================================================
        d.PanoOzel(6, CbArayuz.TakipKarti);
        d.PanoOzel(7, CbArayuz.DolulukOzeti);
        d.Rapor("klinik-takip", CbArayuz.TakipRaporu);
        d.Rapor("denetim-hazirlik", CbArayuz.DenetimRaporu);

        // =====================================================================================
        // Belge koşulları ve yazıcıları
        // =====================================================================================
        d.BelgeKosulu("hastane-sevk", (k, _) => Cb.Kurumda.Contains(k.Metin("durum")));
        d.BelgeKosulu("makbuz", (k, _) => k.Metin("tur") is "tahsilat" or "emanet_yatirma" or "emanet_harcama" or "emanet_iade"
            or "depozito_alindi" or "depozito_iade");
        d.BelgeYaz("hastane-sevk", CbBelgeler.HastaneSevk);
        d.BelgeYaz("makbuz", CbBelgeler.Makbuz);

        // =====================================================================================
        // Sayfalar — ilaç turu, bakım turu, dönem sonu hazırlığı
        // =====================================================================================
        d.Sayfa("ilac-turu", IlacTuruSayfasi.Ciz);
        d.Sayfa("bakim-turu", BakimTuruSayfasi.Ciz);
        d.Sayfa("donem-sonu", DonemSonuSayfasi.Ciz);

        d.IslemAdi("goruntuleme", "Sağlık verisi görüntülendi");
        d.Demo(CbDemo.Yukle);
        // Test registration goes onto the same Davranis, after all the hooks above.
        CbTestler.Kaydet(d);
    }

    /// <summary>Demo verisi üzerinde açılan ekran senaryoları.</summary>
    public override System.Collections.Generic.IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Each scenario carries a name, a target and either a parameter object or a record id.
        yield return new("sayfa-ilac-turu-tum", "s:ilac-turu", new { dilim = "tum" });
        yield return new("sayfa-ilac-turu-prn", "s:ilac-turu", new { sekme = "prn" });
        yield return new("sayfa-ilac-turu-ozet", "s:ilac-turu", new { sekme = "ozet" });
        yield return new("sayfa-bakim-turu-blok-a", "s:bakim-turu", new { blok = "A" });
        yield return new("sayfa-donem-sonu-bakanlik", "s:donem-sonu", new { sekme = "bakanlik" });
        yield return new("sayfa-donem-sonu-takvim", "s:donem-sonu", new { sekme = "takvim" });
        // Moves to day 1 of the current month before subtracting two months, so AddMonths never
        // has to clamp a day such as the 31st. Any day in month M yields month M−2 as yyyy-MM in
        // invariant culture, and the year rolls back for January and February.
        var ay = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-2)
            .ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        yield return new("sayfa-donem-sonu-onayli-ay", "s:donem-sonu", new { ay, sekme = "aile" });

        // These two scenarios appear only when the data holds an active resident with a non-null
        // alerjiler value, or an incident that is not closed. In each case the lowest matching id
        // is used, and when nothing matches nothing is yielded.
        if (app.Listele("sakin", new Kosul { ["durum"] = "aktif", ["alerjiler !="] = null },
            "id ASC", 1).FirstOrDefault() is { } al)
            yield return new("liste-sakin-alerjili", "v:sakin", al.Id);
        if (app.Listele("olay_kaydi", new Kosul { ["durum !="] = "kapandi" }, "id ASC", 1).FirstOrDefault() is { } ol)
            yield return new("liste-olay-acik", "v:olay_kaydi", ol.Id);
    }
}
