/*
 * Builds the care-home screens for residents, medication orders, incidents, the clinical follow-up
 * list, bed occupancy, the audit-readiness report and the tablet PIN login, all as WPF elements
 * made through Ui helpers. Each view reads records through Uygulama, gates health and accounting
 * content by role with Cb.Rol, and hands navigation to Gezgin. Buttons that create or edit records
 * refresh the view only when the dialog reports success. Priority-based views index the shared
 * OncelikRenk and OncelikAd arrays with the item's Oncelik value.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace BrameLor;

/// <summary>Huzurevi ortağı arayüz yardımcıları: rol kapılı sağlık ve bakım görünümleri.</summary>
public static class CbArayuz
{
    // ----- Genel yardımcılar -----

    public static TextBlock Kalin(string metin) => Ui.Kalin(metin);

    /// <summary>Yazdır/düzenle gibi işlemleri taşıyan satır.</summary>
    public static WrapPanel Dugmeler(IEnumerable<UIElement> dugmeler)
    {
        var panel = new WrapPanel();
        foreach (var dugme in dugmeler)
        {
            // A right and bottom margin of 8 spaces buttons apart both within a row and between
            // wrapped rows; elements that are not FrameworkElements are added without a margin.
            if (dugme is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8);
            panel.Children.Add(dugme);
        }
        return panel;
    }

    /// <summary>İşlemi kayıt işlemleri akışıyla dener.</summary>
    public static bool Dene(Uygulama app, Action islem) => KayitIslemleri.Dene(app, islem);

    /// <summary>Görev listesindeki hedefe git.</summary>
    public static void Git(TakipHedefi h)
    {
        // Unknown Tur values fall through and do nothing.
        switch (h.Tur)
        {
            case "sayfa":
                Gezgin.Sayfa(h.Ad, h.Parametreler);
                break;
            case "goster":
                Gezgin.Ac(h.Ad, h.Id);
                break;
            // The guard calls Gezgin.Duzenle while matching, so the editor opens whenever Tur is
            // "duzenle". The view refreshes only when that call returns true.
            case "duzenle" when Gezgin.Duzenle(h.Ad, h.Id):
                Gezgin.Yenile();
                break;
            // As with editing, the create dialog opens during matching, and Yenile runs only if a
            // new record id came back.
            case "yeni" when Gezgin.YeniKayit(h.Ad, h.Parametreler).HasValue:
                Gezgin.Yenile();
                break;
        }
    }

    /// <summary>Sakin özeti: durum, sağlık ve cari rozetleri, uyarılar ve işlem düğmeleri.</summary>
    public static UIElement SakinDetay(Kayit s, Uygulama app)
    {
        var id = s.Id;
        // Viewing a resident file is logged as health-data access whenever
        // Cb.GoruntulemeKaydedilsin allows it, before any content is built.
        if (Cb.GoruntulemeKaydedilsin(app, id))
            app.KayitEkle("goruntuleme", "sakin", id, "Sakin dosyası (sağlık verisi) görüntülendi: " + s.Metin("ad_soyad"));
        // Nurse, care and social roles see the health badges, the allergy warning and the clinical
        // buttons; everyone else gets only status, bed and any accounting badges.
        var saglik = Cb.Rol(app, "hemsire", "bakim", "sosyal");
        var rozetler = new List<UIElement>();
        // A resident without a bed shows a dash instead of looking up a bed name.
        var oda = s.Bos("yatak_id") ? "—" : app.GorunumAdi("yatak", s.Tam("yatak_id"));
        rozetler.Add(Ui.Istatistik("Durum / yatak", app.Goster("sakin", "durum", s.Metin("durum")),
            "yatak", Cb.Kurumda.Contains(s.Metin("durum")) ? "yesil" : "gri", oda));
        if (saglik)
        {
            rozetler.Add(Ui.Istatistik("Bakım düzeyi",
                !s.Bos("bakim_duzeyi") ? app.Goster("sakin", "bakim_duzeyi", s.Metin("bakim_duzeyi")) : "Değerlendirilmedi",
                "nabiz", "mor", !Cevir.NullVeyaBos(s["son_barthel"]) ? $"Barthel {s.Tam("son_barthel")}" : null));
            var vital = Cb.SonVital(app, id);
            // Colour follows the latest vital's alert level: "kritik" gives red, "uyari" gives
            // orange, and any other level or no vital gives turquoise.
            rozetler.Add(Ui.Istatistik("Son vital", vital != null ? Cb.VitalOzet(vital) : "—", "kalp",
                vital?.Metin("uyari_seviyesi") == "kritik" ? "kirmizi" : vital?.Metin("uyari_seviyesi") == "uyari" ? "turuncu" : "turkuaz",
                vital != null ? Tr.TarihSaatBicim(vital["zaman"]) : null));
            var aktifIlac = app.Say("ilac_order", new Kosul { ["sakin_id"] = id, ["durum"] = "aktif" });
            // Counts active orders whose remaining days are at or below the sector setting, which
            // defaults to 7. With 3 such orders, the badge turns yellow and reads "3 ilacın stoğu
            // azaldı".
            var tukeniyor = app.Say("ilac_order", new Kosul { ["sakin_id"] = id, ["durum"] = "aktif", ["kalan_gun <="] = app.SektorAyarTam("ilac_uyari_gun", 7) });
            rozetler.Add(Ui.Istatistik("Aktif ilaç", aktifIlac.ToString(Tr.Kultur), "saglik",
                tukeniyor > 0 ? "sari" : "mavi", tukeniyor > 0 ? $"{tukeniyor} ilacın stoğu azaldı" : null));
        }
        // Accounting and social roles both see the deposit balance, but only accounting sees the
        // care account below.
        var muhasebeTum = Cb.Rol(app, "muhasebe", "sosyal");
        if (muhasebeTum)
        {
            rozetler.Add(Ui.Istatistik("Emanet para", Tr.ParaBicim(Cb.Bakiye(app, id, "emanet_para")), "cuzdan", "turkuaz"));
        }
        if (Cb.Rol(app, "muhasebe"))
        {
            var bakim = Cb.Bakiye(app, id, "bakim_cari");
            rozetler.Add(Ui.Istatistik("Bakım carisi", Tr.ParaBicim(bakim), "para",
                bakim > 0.005m ? "kirmizi" : "yesil", bakim > 0.005m ? "Ailenin borcu" : "Borç yok"));
        }

        var icerik = Ui.Dikey(10, Ui.Izgara(rozetler, 2));
        if (saglik && Cb.M(s["alerjiler"]).Length > 0)
            icerik.Children.Add(Ui.Uyari("Alerji: " + s.Metin("alerjiler"), "hata"));
        // Warns only when the resident is flagged as restricted and no active relative is recorded
        // with the guardian relationship.
        if (s.Bool("kisitli_mi") && app.Say("yakin", new Kosul { ["sakin_id"] = id, ["yakinlik"] = "vasi", ["aktif"] = 1 }) == 0)
            icerik.Children.Add(Ui.Uyari("Sakin kısıtlı (vesayet altında) ama kayıtlı vasi yok. Sözleşme ve rızalar vasi tarafından verilmelidir.", "uyari"));
        // A ministry-paid resident without a decision number gets a warning, because the
        // entitlement statement depends on that number.
        if (Cb.Bakanlik.Contains(s.Metin("odeme_kaynagi")) && Cb.M(s["bakanlik_karar_no"]).Length == 0)
            icerik.Children.Add(Ui.Uyari("Bakanlık ödemeli sakinde bakım ücreti karar numarası yok; hak ediş dökümünde hata verir.", "uyari"));
        if (!s.Bool("kvkk_aydinlatma"))
            icerik.Children.Add(Ui.Uyari("KVKK aydınlatma metni kaydı yok.", "uyari"));

        var dugmeler = new List<UIElement>();
        if (saglik)
        {
            dugmeler.Add(Ui.Buton("Hastane sevk formu", "ana", "yazdir", () => Gezgin.Yazdir("sakin", id, "hastane-sevk")));
            dugmeler.Add(Ui.Buton("Değerlendirme ekle", "ikincil", "nabiz", () => Yeni("degerlendirme", new { sakin_id = id })));
            dugmeler.Add(Ui.Buton("İlaç talimatı ekle", "ikincil", "saglik", () => Yeni("ilac_order", new { sakin_id = id })));
        }
        // The attendance-movement button is added for every role, so the button row is never
        // empty.
        dugmeler.Add(Ui.Buton("Devam hareketi", "ikincil", "takvim", () => Yeni("devam_hareket", new { sakin_id = id })));
        icerik.Children.Add(Dugmeler(dugmeler));
        return Ui.Bolum("Sakin özeti", icerik);
    }

    private static void Yeni(string varlik, object? onDeger)
    {
        // Refreshes only when the create dialog returned a new record; a cancelled dialog leaves
        // the view untouched.
        if (Gezgin.YeniKayit(varlik, onDeger).HasValue) Gezgin.Yenile();
    }

    /// <summary>İlaç talimatı (order) detayı: stok, kalan gün, değiştir/aileden iste işlemleri.</summary>
    public static UIElement OrderDetay(Kayit k, Uygulama app)
    {
        // A missing remaining-days value stays null rather than zero, so the badge shows a dash
        // and the red threshold check is skipped.
        var kalan = k.TamVeyaNull("kalan_gun");
        var rozetler = new List<UIElement>
        {
            Ui.Istatistik("Stok", !Cevir.NullVeyaBos(k["stok_miktar"]) ? Tr.SayiKisa(k.Ondalik("stok_miktar"), 2) : "—",
                "kutu", "mavi", k.Ondalik("gunluk_tuketim") != 0 ? "Günlük " + Tr.SayiKisa(k.Ondalik("gunluk_tuketim"), 2) : null),
            Ui.Istatistik("Kalan gün", kalan?.ToString(Tr.Kultur) ?? "—", "takvim",
                kalan != null && kalan <= app.SektorAyarTam("ilac_uyari_gun", 7) ? "kirmizi" : "yesil"),
            Ui.Istatistik("Son 30 gün verilen", app.Say("ilac_uygulama", new Kosul { ["order_id"] = k.Id, ["durum"] = Cb.Verildi, ["uygulama_zamani >="] = ":-30gun" }).ToString(Tr.Kultur), "tik", "turkuaz"),
        };
        var icerik = Ui.Dikey(10, Ui.Izgara(rozetler, 2));
        var dugmeler = new List<UIElement>();
        // Replacing an order is offered only for active orders and only to users with write
        // permission on ilac_order.
        if (k.Metin("durum") == "aktif" && app.Kimlik.Izin("ilac_order", "yaz"))
            dugmeler.Add(Ui.Buton("Değiştir (yeni talimat)", "ikincil", "yenile", () => Yeni("ilac_order", new Dictionary<string, object?>
            {
                ["sakin_id"] = k["sakin_id"], ["onceki_order_id"] = k.Id, ["ilac_adi"] = k["ilac_adi"], ["etken_madde"] = k["etken_madde"],
                ["form"] = k["form"], ["yol"] = k["yol"], ["birim"] = k["birim"], ["stok_miktar"] = k["stok_miktar"],
                ["stok_kaynagi"] = k["stok_kaynagi"], ["recete_turu"] = k["recete_turu"]
            })));
        // The family-request button appears only when the family supplies the drug and the primary
        // relative has a non-empty phone number.
        if (k.Metin("stok_kaynagi") == "aile_getirir")
        {
            var yakin = Cb.BirincilYakin(app, k.Tam("sakin_id"));
            if (yakin != null && Cb.M(yakin["telefon"]).Length > 0)
            {
                // When remaining days are unknown, the message says "az" (little) instead of
                // quoting a day count.
                var wa = Cb.Wa(yakin["telefon"], $"Sayın {yakin.Metin("ad_soyad")}, {app.GorunumAdi("sakin", k.Tam("sakin_id"))} için {k.Metin("ilac_adi")} ilacının {(kalan != null ? $"yaklaşık {kalan} günlük" : "az")} stoğu kaldı. Uygun olduğunuzda getirmenizi rica ederiz. {app.Ayar("firma_adi", "")}");
                dugmeler.Add(Ui.Buton("Aileden ilaç iste (WhatsApp)", "hayalet", "mesaj", () => Ileti.Baglanti(wa)));
            }
        }
        // The button row is added only when at least one button qualifies, so read-only users of
        // non-family stock see no empty row.
        if (dugmeler.Count > 0) icerik.Children.Add(Dugmeler(dugmeler));
        return Ui.Bolum("Stok ve uygulama", icerik);
    }

    /// <summary>Olay bildiriminde ilgili sakinin yakınları ve WhatsApp bildirim düğmeleri.</summary>
    public static UIElement? OlayDetay(Kayit o, Uygulama app)
    {
        // Incidents not tied to a resident have no relatives to notify, so no section is returned
        // at all.
        if (o.Bos("sakin_id")) return null;
        var sakinAdi = app.GorunumAdi("sakin", o.Tam("sakin_id"));
        // The doubled braces yield a literal {ad} placeholder, which is filled per relative below
        // with an ordinal Replace.
        var mesaj = $"Sayın {{ad}}, {app.Ayar("firma_adi", "kurumumuz")} olarak bilgilendirmek isteriz: {sakinAdi} ile ilgili {Tr.TarihSaatBicim(o["olay_zamani"])} tarihinde \"{app.Goster("olay_kaydi", "tur", o.Metin("tur"))}\" kaydı oluşturuldu. Ayrıntı için lütfen bizi arayın.";
        var satirlar = new List<object?[]>();
        // Only active relatives who opted into incident notices are listed, with primary contacts
        // sorted first.
        foreach (var y in app.Listele("yakin", new Kosul { ["sakin_id"] = o.Tam("sakin_id"), ["aktif"] = 1, ["olay_bildirimi_al"] = 1 }, "birincil_iletisim DESC"))
        {
            var wa = Cb.Wa(y["telefon"], mesaj.Replace("{ad}", y.Metin("ad_soyad"), StringComparison.Ordinal));
            satirlar.Add(new object?[]
            {
                Ui.IkiSatir(y.Metin("ad_soyad"), app.Goster("yakin", "yakinlik", y.Metin("yakinlik")) + " · " + Tr.TelefonBicim(y.Metin("telefon"))),
                wa.Length > 0 ? Ui.Buton("WhatsApp", "ikincil", "mesaj", () => Ileti.Baglanti(wa)) : null
            });
        }
        var icerik = Ui.Dikey(10);
        if (o.Bos("aileye_bildirim_zamani"))
        {
            var bildirimSaat = app.SektorAyarTam("aile_bildirim_saat", 2);
            // Lateness is measured from the incident time plus the configured hours, which default
            // to 2. An incident at 10:00 becomes late after 12:00, and the warning then escalates
            // to the "hata" style.
            var gecikti = Cb.ZamanCoz(o["olay_zamani"]).AddHours((double)bildirimSaat) < Saat.Simdi;
            icerik.Children.Add(Ui.Uyari("Aileye bildirim zamanı girilmemiş" + (gecikti ? $" — {bildirimSaat} saatlik süre geçti." : ".") + " Bildirimi yaptıktan sonra kayda \"Aileye bildirim zamanı\" girin.", gecikti ? "hata" : "uyari"));
        }
        // The provincial-directorate reminder shows only when notification is marked as required
        // and no notification time has been entered.
        if (o.Bool("il_mudurlugu_bildirimi_gerekli") && o.Bos("il_mudurlugu_bildirim_zamani"))
            icerik.Children.Add(Ui.Uyari("Bu olay il müdürlüğüne bildirilmelidir; bildirim zamanı girilmemiş.", "uyari"));
        icerik.Children.Add(Ui.Tablo(
            new[] { new TabloSutunu("Yakın / telefon", false, "*"), new TabloSutunu(string.Empty, false, "Auto") },
            satirlar, null, null, "Olay bildirimi alan aktif yakın yok.", true, null, false));
        return Ui.Bolum("Aile bilgilendirme", icerik);
    }

    /// <summary>Açılış ekranı: açık klinik takip listesi (sağlık rolleri dışında gizlenir).</summary>
    public static object TakipKarti(Uygulama app)
    {
        // Non-health roles get a locked placeholder instead of the list, since the list contains
        // health data.
        if (!Cb.Rol(app, "hemsire", "bakim", "sosyal"))
            return Ui.Bos("Bu liste sağlık verisi içerir.", "kilit");
        var liste = Cb.TakipListesi(app);
        if (liste.Count == 0) return Ui.Bos("Bekleyen klinik takip yok.", "onay");
        var panel = Ui.Dikey(4);
        // The home card shows at most 8 items. The "Tümü" button below reports the full count and
        // opens the complete report.
        foreach (var oge in liste.Take(8))
        {
            // The target is copied into a local so that each click handler navigates to its own
            // item.
            var hedef = oge.Hedef;
            // The resident's display name is used when the item has a resident; otherwise the
            // item's topic is shown.
            panel.Children.Add(Ui.ListeOgesi(oge.Sakin.HasValue ? app.GorunumAdi("sakin", oge.Sakin.Value) : oge.Konu,
                oge.Metin, OncelikRenk[oge.Oncelik], Ui.Rozet(OncelikAd[oge.Oncelik], OncelikRenk[oge.Oncelik], true),
                () => Git(hedef)));
        }
        var tumu = Ui.Buton($"Tümü ({liste.Count})", "hayalet", "liste", () => Gezgin.Rapor("klinik-takip"));
        tumu.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(tumu);
        return panel;
    }

    /// <summary>
    /// Both arrays are indexed directly by Oncelik, where 1 is urgent, 2 important and 3 follow-up.
    /// Index 0 is an empty placeholder, and any value outside 0–3 would throw.
    /// </summary>
    private static readonly string[] OncelikRenk = { "", "kirmizi", "turuncu", "sari" };
    private static readonly string[] OncelikAd = { "", "Acil", "Önemli", "Takip" };

    /// <summary>Açılış ekranı: yatak doluluğu ve kadın/erkek boş yatak dağılımı.</summary>
    public static object DolulukOzeti(Uygulama app)
    {
        // Cb.GunlukBakim runs before any counting, so the figures below are read after it.
        Cb.GunlukBakim(app);
        var kapasite = app.SektorAyarTam("ruhsat_kapasitesi_yatili", 40);
        var yatili = app.Say("sakin", new Kosul { ["hizmet_turu"] = Cb.Yatili, ["durum"] = Cb.Kurumda });
        var gunduzlu = app.Say("sakin", new Kosul { ["hizmet_turu"] = Cb.Gunduzlu, ["durum"] = Cb.Kurumda });
        var gunduzlu_kap = app.SektorAyarTam("ruhsat_kapasitesi_gunduzlu", 10);
        // The decimal division avoids integer truncation. For example, 38 residential residents
        // out of 40 gives 95%, which is orange. A capacity of 0 yields 0% instead of dividing by
        // zero.
        var dolu = kapasite > 0 ? (long)Math.Round((decimal)yatili / kapasite * 100m, MidpointRounding.AwayFromZero) : 0;
        // Free beds are split by gender only for residential beds, while the reserved and closed
        // counts below cover all beds.
        var bosKadin = app.Say("yatak", new Kosul { ["durum"] = "bos", ["cinsiyet"] = "kadin", ["hizmet"] = "yatili" });
        var bosErkek = app.Say("yatak", new Kosul { ["durum"] = "bos", ["cinsiyet"] = "erkek", ["hizmet"] = "yatili" });
        var rezerve = app.Say("yatak", new Kosul { ["durum"] = "rezerve" });
        var kapali = app.Say("yatak", new Kosul { ["durum"] = new[] { "bakimda", "kapali" } });
        var izinde = app.Say("sakin", new Kosul { ["durum"] = "izinde" });
        var hastanede = app.Say("sakin", new Kosul { ["durum"] = "hastanede" });
        var ek = Ui.Buton("Yataklar", "hayalet", "yatak", () => Gezgin.Liste("yatak", null));
        ek.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Dikey(12, new UIElement[]
        {
            Ui.IlerlemeCubugu(Math.Min(100, dolu) / 100d, dolu >= 100 ? "kirmizi" : dolu >= 90 ? "turuncu" : "ana"),
            Ui.ZenginYazi((yatili + " / " + kapasite, true), " yatılı (%" + dolu + ") · Gündüzlü " + gunduzlu + " / " + gunduzlu_kap),
            Ui.TanimListesi(
                ("Boş yatak (kadın)", bosKadin.ToString(Tr.Kultur)), ("Boş yatak (erkek)", bosErkek.ToString(Tr.Kultur)),
                ("Rezerve", rezerve.ToString(Tr.Kultur)), ("Bakımda / kapalı", kapali.ToString(Tr.Kultur)),
                ("İzinde / hastanede", $"{izinde} / {hastanede}")),
            ek
        });
    }

    // ----- Raporlar -----

    /// <summary>Açık takip maddelerinin rapor listesi; acil/önemli/takip sayıları üstte.</summary>
    public static object TakipRaporu(Uygulama app, SayfaBaglami b)
    {
        // Returns a warning instead of the report for roles outside health, care and social
        // services.
        if (!Cb.Rol(app, "hemsire", "bakim", "sosyal"))
            return Ui.Uyari("Klinik takip listesi sağlık verisi içerdiğinden yalnızca sağlık, bakım ve sosyal hizmet rollerine açıktır.");
        var liste = Cb.TakipListesi(app);
        // The local Say counts items of one priority; the three calls below give the urgent,
        // important and follow-up totals.
        int Say(int r) => liste.Count(x => x.Oncelik == r);
        var ustOzet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Acil", Say(1).ToString(Tr.Kultur), "uyari", "kirmizi"),
            Ui.Istatistik("Önemli", Say(2).ToString(Tr.Kultur), "zil", "turuncu"),
            Ui.Istatistik("Takip", Say(3).ToString(Tr.Kultur), "liste", "sari")
        }, 3, 16, 200);
        var satirlar = new List<object[]>();
        foreach (var oge in liste)
        {
            var hedef = oge.Hedef;
            UIElement metin = Ui.Yazi(oge.Metin);
            // The pattern rejects both null and empty addresses. When an address is present, the
            // description gets a WhatsApp link, labelled with WaEtiket if set.
            if (oge.WaAdres is { Length: > 0 } wa)
                metin = Ui.Dikey(4, Ui.Yazi(oge.Metin), Ui.Baglanti(oge.WaEtiket ?? "WhatsApp", () => Ileti.Baglanti(wa)));
            satirlar.Add(new object[]
            {
                Ui.Rozet(OncelikAd[oge.Oncelik], OncelikRenk[oge.Oncelik], true),
                oge.Konu,
                oge.Sakin.HasValue ? Ui.Baglanti(app.GorunumAdi("sakin", oge.Sakin.Value), () => Gezgin.Ac("sakin", oge.Sakin.Value)) : "—",
                metin,
                Ui.Buton("Aç", "hayalet", "ileri", () => Git(hedef))
            });
        }
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Öncelik", false, "Auto"), new TabloSutunu("Konu", false, "Auto"),
            new TabloSutunu("Sakin", false, "1.3*", 120), new TabloSutunu("Açıklama", false, "3*", 220, true),
            new TabloSutunu(string.Empty, false, "Auto")
        }, satirlar, null, null, "Bekleyen klinik takip yok.", true, null, true);
        var icerik = Ui.Dikey(16, ustOzet, Ui.Kart(tablo, "Takip listesi"),
            Ui.Ipucu($"Liste kayıtlardan anlık hesaplanır: düşmeden sonra 24 saat içinde Morse, hastane dönüşünde Morse/Braden, Braden ≤ {app.SektorAyarTam("braden_pozisyon_esik", 12)} ya da yatağa bağımlı sakinde {app.SektorAyarTam("pozisyon_saat", 2)} saatte bir pozisyon, 30 günde %5 kilo kaybında MNA-SF, olayda {app.SektorAyarTam("aile_bildirim_saat", 2)} saat içinde aile bildirimi. Program klinik karar vermez; kayıt ve hatırlatma yapar."));
        return icerik;
    }

    /// <summary>Denetime hazırlık raporu: uyum kontrol listesi ve hazırlık puanı.</summary>
    public static object DenetimRaporu(Uygulama app, SayfaBaglami b)
    {
        var maddeler = Cb.DenetimMaddeleri(app);
        // The score is weighted: with weights 3, 2 and 5 where the items weighing 3 and 5 are met,
        // 8 of 10 gives 80, which is yellow. If there are no items, the score is 0.
        var toplam = maddeler.Sum(x => x.Agirlik);
        var tamam = maddeler.Where(x => x.Karsilandi).Sum(x => x.Agirlik);
        var puan = toplam > 0 ? (int)Math.Round((decimal)tamam / toplam * 100m, MidpointRounding.AwayFromZero) : 0;
        // This counts unmet items one each, regardless of weight.
        var yapilmayan = maddeler.Count(x => !x.Karsilandi);
        var satirlar = maddeler.Select(x => new object[] { Ui.Yazi(x.Madde), x.Agirlik.ToString(Tr.Kultur), x.Karsilandi ? Ui.Rozet("Karşılandı", "yesil", true) : Ui.Rozet("Karşılanmadı", "kirmizi", true), Ui.Yazi(x.Ayrinti) }).ToList();
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Denetime hazırlık puanı", "%" + puan, "kalkan", puan >= 90 ? "yesil" : puan >= 70 ? "sari" : "kirmizi"),
            Ui.Istatistik("Karşılanmayan madde", yapilmayan.ToString(Tr.Kultur), "uyari", yapilmayan > 0 ? "kirmizi" : "yesil"),
            Ui.Istatistik("Kontrol maddesi", maddeler.Count.ToString(Tr.Kultur), "liste", "mavi")
        }, 3, 16, 200);
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Kontrol maddesi", false, "2*", 200, true), new TabloSutunu("Ağırlık", true, "Auto"),
            new TabloSutunu("Durum", false, "Auto"), new TabloSutunu("Ayrıntı", false, "3*", 220, true)
        }, satirlar, null, null, "Kayıt bulunamadı.", true, null, true);
        var icerik = Ui.Dikey(16, ozet, Ui.Kart(tablo, "Uyum kontrol listesi"),
            Ui.Ipucu("Maddeler kayıtlardan otomatik sorgulanır. Oranlar ve kontrol listesi yürürlükteki yönetmelik ve il müdürlüğü uygulamasıyla kurulumda teyit edilmelidir. Bu sayfayı yazdırarak denetim dosyasının özet sayfası olarak kullanabilirsiniz."));
        // The PDF action captures the list and score computed for this render, so the printed copy
        // matches what is on screen.
        var r = new SayfaIcerigi(icerik) { Aksiyonlar = { Ui.Buton("Yazdır (PDF)", "ikincil", "yazdir", () => DenetimPdf(app, maddeler, puan)) } };
        return r;
    }

    private static void DenetimPdf(Uygulama app, List<DenetimMaddesi> m, int puan)
    {
        // Today's date is passed to the document, and the subtitle repeats the readiness score.
        var belge = BelgeServisi.Yazici(app, "Denetime hazırlık", "Uyum kontrol listesi · hazırlık puanı %" + puan, null, Saat.Bugun);
        belge.Tablo(
            new[] { "Kontrol maddesi", "Ağırlık", "Durum", "Ayrıntı" },
            m.Select(x => (IReadOnlyList<string?>)new string?[] { x.Madde, x.Agirlik.ToString(Tr.Kultur), x.Karsilandi ? "Karşılandı" : "Karşılanmadı", x.Ayrinti }).ToList(),
            new[] { 1 });
        belge.Not("Maddeler kayıtlardan otomatik sorgulanır; yürürlükteki yönetmelik ve il müdürlüğü uygulamasıyla teyit edilmelidir.");
        // The file name carries today's date through Tr.Bugun.
        DisaAktar.Pdf(app, belge, "denetime-hazirlik-" + Tr.Bugun());
    }

    // ----- Hemşire tablet kutusu -----

    /// <summary>Tablette ortak panelin üstünde hemşire PIN oturumu kutucuğu.</summary>
    public static UIElement TabletKutu(Uygulama app, SayfaBaglami b)
    {
        // When a staff member is already signed in on the tablet, a status bar is shown instead of
        // the login form.
        var aktif = Cb.TabletPersonel(app);
        if (aktif != null)
        {
            // Signing out is followed by a page refresh, so the login form replaces the status
            // bar.
            var cikis = Ui.Buton("Personel değiştir", "hayalet", "cikis", () => { Cb.TabletCikis(app); b.Yenile(); });
            var yazi = Ui.ZenginYazi("Aktif personel: ", (aktif.Metin("ad_soyad"), true), " · " + app.Goster("personel", "gorev", aktif.Metin("gorev")));
            yazi.VerticalAlignment = VerticalAlignment.Center;
            var satir = new DockPanel();
            // The button is docked right and added before the text. The text, added last, fills
            // the remaining width of the DockPanel.
            DockPanel.SetDock(cikis, Dock.Right);
            satir.Children.Add(cikis);
            satir.Children.Add(Ui.Yatay(8, Ui.SimgeKarosu("kullanici", "yesil", 30), yazi));
            return Ui.Kart(satir, null, null, null, new Thickness(16, 10, 16, 10));
        }
        // Only active staff are offered, sorted by name, with the record id as the option value.
        var personel = Ui.Secim("Personel", app.Listele("personel", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC")
            .Select(x => new SecimOgesi(x.Id.ToString(Tr.Kultur), x.Metin("ad_soyad"))), null, "Seçiniz…");
        var pin = Ui.Sifre("PIN (4-6 hane)");
        // Pressing Enter in the PIN box runs the same login as the button.
        pin.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Giris(); };
        var giris = Ui.Buton("Tablette oturum aç", "ana", "giris", Giris);
        giris.VerticalAlignment = VerticalAlignment.Bottom;
        var form = Ui.Form((personel, AlanGenisligi.Yarim), (pin, AlanGenisligi.Ceyrek), (giris, AlanGenisligi.Ceyrek));
        return Ui.Kart(Ui.Dikey(8, form, Ui.Ipucu("Kayıtlar PIN ile doğrulanan personelin adına düşer; " + app.SektorAyarTam("tablet_bosta_dk", 5) + " dk işlem yapılmazsa oturum kapanır.")),
            "Tablet oturumu");

        // Giris is a local function, so the button and key handler above can reference it before
        // its declaration.
        void Giris()
        {
            // A value of zero means nothing was selected, so the user sees an error and no login
            // is attempted.
            if (Cevir.Tam(personel.SeciliDeger) == 0) { app.Bildir("hata", "Personel seçin."); return; }
            // The login runs through Dene's record-operation flow, and the page is refreshed
            // whether or not it succeeded.
            if (Dene(app, () => Cb.TabletGiris(app, Cevir.Tam(personel.SeciliDeger), pin.Deger))) b.Yenile();
            else b.Yenile();
        }
    }

    // ----- Yataklar -----

    /// <summary>Lookup'larda blok listesinin distinct seçenekleri.</summary>
    public static List<SecimOgesi> Bloklar(IEnumerable<Kayit> yataklar)
        => yataklar.Select(y => y.Metin("blok")).Where(x => x.Length > 0).Distinct().OrderBy(x => x, StringComparer.Ordinal)
            .Select(x => new SecimOgesi(x, "Blok " + x)).ToList();
}
