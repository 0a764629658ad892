/*
 * Renders two printable documents into a BelgeYazici from a single record plus related rows
 * fetched through Uygulama: a hospital referral form for a resident and a receipt for a money
 * movement. Each method first gathers values into strings or row lists, then emits boxes, tables,
 * signature blocks and a closing note in the order they should appear. Record values pass through
 * K before being placed next to "**" bold markers, while fixed labels are written as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
namespace BrameLor;

/// <summary>Yazdırılabilir belgeler: hastane sevk formu, ödeme makbuzu.</summary>
public static class CbBelgeler
{
    /// <summary>
    /// Converts any record value to text with Cevir.Metin and routes it through BelgeBicim.Kacis,
    /// so stored data is not embedded raw in the document markup.
    /// </summary>
    private static string K(object? x) => BelgeBicim.Kacis(Cevir.Metin(x));

    /// <summary>Hastane sevk formu.</summary>
    public static void HastaneSevk(BelgeYazici b, Kayit s, Uygulama app)
    {
        var id = s.Id;
        // The view is logged before any rendering, so the log entry exists even if a later step
        // throws.
        app.KayitEkle("goruntuleme", "sakin", id, "Hastane sevk formu yazdırıldı: " + s.Metin("ad_soyad"));
        // Null when no age can be derived; the date row then shows only the date, otherwise e.g.
        // "01.02.1940 (84)".
        long? yas = Cb.Yas(s["dogum_tarihi"]);

        b.IkiSutun(sol =>
        {
            sol.Kutu("Sakin", k => k.TanimTablosu(new[]
            {
                ("Ad soyad", "**" + K(s["ad_soyad"]) + "**"),
                ("TC kimlik no", s.Bos("tckn") ? "—" : K(s["tckn"])),
                ("Doğum tarihi / yaş", Tr.TarihBicim(s["dogum_tarihi"]) + (yas.HasValue ? " (" + yas + ")" : "")),
                ("Cinsiyet", Goster("cinsiyet")), ("Kan grubu", Goster("kan_grubu")),
                ("Yatak / hizmet", (!s.Bos("yatak_id") ? K(app.GorunumAdi("yatak", s.Tam("yatak_id"))) + " · " : "") + Goster("hizmet_turu"))
            }));
            // Scoped to the left-column lambda, so the right column cannot call it and uses the
            // method-level Goster2 instead; null or empty values print as "—".
            string Goster(string alan) => Cevir.NullVeyaBos(s[alan]) ? "—" : app.Goster("sakin", alan, s[alan]);
        }, sag => sag.Kutu("Bakım durumu", k => k.TanimTablosu(new[]
        {
            ("Bakım düzeyi", Goster2("bakim_duzeyi") + (Cevir.NullVeyaBos(s["son_barthel"]) ? "" : " (Barthel " + s.Tam("son_barthel") + ")")),
            ("Mobilite", Goster2("mobilite")), ("Düşme riski", Goster2("dusme_riski")),
            ("Bası yarası riski", Goster2("basi_yarasi_riski") + (Cevir.NullVeyaBos(s["son_braden"]) ? "" : " (Braden " + s.Tam("son_braden") + ")")),
            ("Beslenme / diyet", Goster2("beslenme_durumu") + " · " + Goster2("diyet")),
            ("Kronik hastalıklar", Goster2("kronik_hastaliklar"))
        })));
        // A local function of the method, so the right-column lambda above can call it even though
        // it is declared later.
        string Goster2(string alan) => Cevir.NullVeyaBos(s[alan]) ? "—" : app.Goster("sakin", alan, s[alan]);

        // Whether allergies exist is decided on the Cb.M result, but the escaped raw field is what
        // gets printed.
        b.Kutu("Alerjiler", "**" + (Cb.M(s["alerjiler"]).Length > 0 ? K(s["alerjiler"]) : "Bilinen alerji kaydı yok") + "**");

        var ilaclar = new List<IReadOnlyList<string>>();
        // Only active orders are listed, sorted by drug name; each order costs one extra query for
        // its last dose.
        foreach (var o in app.Listele("ilac_order", new Kosul { ["sakin_id"] = id, ["durum"] = "aktif" }, "ilac_adi ASC"))
        {
            // Only administrations with status verildi or gec_verildi count, and the latest time
            // wins; with none, the result is empty and the cell shows "—".
            var son = app.Db.DegerMetin("SELECT MAX(`uygulama_zamani`) FROM `ilac_uygulama` WHERE `order_id` = ? AND `durum` IN ('verildi','gec_verildi')", o.Id);
            // Cell order must match the five headers passed to Tablo below. The prescription cell
            // stays empty for "normal" prescriptions, and semicolons in the times become ", ",
            // e.g. "08:00;20:00" → "(08:00, 20:00)".
            ilaclar.Add(new[] { K(o["ilac_adi"]) + (o.Bos("etken_madde") ? "" : "\n" + K(o["etken_madde"])),
                (Cevir.NullVeyaBos(o["doz"]) ? "" : Tr.SayiKisa(o.Ondalik("doz")) + " " + app.Goster("ilac_order", "birim", o["birim"])) + " · " + app.Goster("ilac_order", "yol", o["yol"]),
                app.Goster("ilac_order", "siklik", o["siklik"]) + (o.Bos("saatler") ? "" : " (" + o.Metin("saatler").Replace(";", ", ") + ")"),
                o.Metin("recete_turu") == "normal" ? "" : app.Goster("ilac_order", "recete_turu", o["recete_turu"]),
                string.IsNullOrEmpty(son) ? "—" : Tr.TarihSaatBicim(son) });
        }
        b.Kutu("Aktif ilaçlar ve son doz", k =>
        {
            // The early return keeps an empty table from being drawn under the message.
            if (ilaclar.Count == 0) { k.Paragraf("Aktif ilaç talimatı yok."); return; }
            k.Tablo(new[] { "İlaç", "Doz / yol", "Sıklık", "Reçete", "Son verildiği" }, ilaclar);
        });

        // Takes the newest three records of either vital or blood-sugar type, newest first.
        var vitaller = app.Listele("bakim_kaydi", new Kosul { ["sakin_id"] = id, ["tur"] = new[] { "vital", "kan_sekeri" } }, "zaman DESC", 3)
            .Select(v => (IReadOnlyList<string>)new[] { Tr.TarihSaatBicim(v["zaman"]), Cb.VitalOzet(v), K(v["uyari_metni"]) }).ToList();
        // Only the single most recent weight record is used; null means no weight line at all.
        var kilo = app.Listele("bakim_kaydi", new Kosul { ["sakin_id"] = id, ["tur"] = "kilo" }, "zaman DESC", 1).FirstOrDefault();
        b.Kutu("Son vital bulgular", k =>
        {
            if (vitaller.Count == 0) k.Paragraf("Vital kaydı yok."); else k.Tablo(new[] { "Zaman", "Değerler", "Uyarı" }, vitaller);
            // Weight is printed with one decimal place.
            if (kilo is not null) k.Paragraf("Son kilo: " + Tr.SayiKisa(kilo.Ondalik("kilo"), 1) + " kg (" + Tr.TarihBicim(kilo["zaman"]) + ")");
        });

        // Sorting by birincil_iletisim DESC puts the primary contact first, then the rest by id.
        var yakinlar = app.Listele("yakin", new Kosul { ["sakin_id"] = id, ["aktif"] = 1 }, "birincil_iletisim DESC, id ASC")
            .Select(y => (IReadOnlyList<string>)new[] { K(y["ad_soyad"]), app.Goster("yakin", "yakinlik", y["yakinlik"]) + (y.Bool("birincil_iletisim") ? " · birincil" : ""), Tr.TelefonBicim(y.Metin("telefon")) }).ToList();
        b.Kutu("Yakınlar ve iletişim", k =>
        {
            if (yakinlar.Count == 0) k.Paragraf("Kayıtlı yakın yok."); else k.Tablo(new[] { "Ad soyad", "Yakınlık", "Telefon" }, yakinlar);
            // The bold restricted note is appended only when kisitli_mi is true.
            k.Paragraf("Sorumlu hekim: " + (s.Bos("sorumlu_hekim") ? "—" : K(s["sorumlu_hekim"])) + " · Tercih edilen hastane: " + (s.Bos("tercih_hastane") ? "—" : K(s["tercih_hastane"])) + (s.Bool("kisitli_mi") ? " · **Kısıtlı (vasi bilgisi yukarıda)**" : ""));
        });

        // These rows carry blank or checkbox placeholders to be filled in by hand on paper; only
        // the date is prefilled.
        b.Kutu("Sevk bilgisi", k => k.Tablo(new[] { "Bilgi", "Değer" }, new[]
        {
            new[] { "Sevk nedeni", " \n " },
            new[] { "Sevk zamanı", Saat.Bugun.ToString("dd.MM.yyyy", Tr.Kultur) + "   saat: ______" },
            new[] { "e-Nabız kontrol edildi", "□ Evet    □ Hayır" },
            new[] { "Yanında giden ilaçlar / eşya", " \n " }
        }, Array.Empty<int>(), null, null, 30));
        b.Imzalar("Sevk eden (hemşire)", "Teslim alan (ambulans / hastane)");
        // Uses the current date and time, so the note records when the form was generated, not
        // when the referral happened.
        b.Not("Bu form kurum kayıtlarından " + Saat.Simdi.ToString("dd.MM.yyyy HH:mm", Tr.Kultur) + " itibarıyla hazırlanmıştır; özel nitelikli kişisel veri içerir (KVKK). Yalnızca tedavi amacıyla sağlık personeline teslim edilir.");
    }

    /// <summary>Tahsilat / emanet / depozito makbuzu.</summary>
    public static void Makbuz(BelgeYazici b, Kayit k, Uygulama app)
    {
        // All following rows and both signatures depend on the movement type; unknown types fall
        // back to the plain "MAKBUZ" title.
        var tutar = k.Ondalik("tutar");
        var tur = k.Metin("tur");
        string baslik = tur switch { "tahsilat" => "TAHSİLAT MAKBUZU", "emanet_yatirma" => "EMANET PARA TESLİM ALMA MAKBUZU", "emanet_harcama" => "EMANET PARA HARCAMA BELGESİ", "emanet_iade" => "EMANET PARA İADE MAKBUZU", "depozito_alindi" => "DEPOZİTO MAKBUZU", "depozito_iade" => "DEPOZİTO İADE MAKBUZU", _ => "MAKBUZ" };
        var sakinAd = !k.Bos("sakin_id") ? app.GorunumAdi("sakin", k.Tam("sakin_id")) : "—";
        var yakin = !k.Bos("yakin_id") ? app.Bul("yakin", k.Tam("yakin_id")) : null;
        // A balance row appears only when the record has a resident and its account is emanet_para
        // or depozito; Cb.Bakiye computes it when the receipt is printed.
        decimal? bakiyeSonra = !k.Bos("sakin_id") && new[] { "emanet_para", "depozito" }.Contains(k.Metin("hesap"))
            ? Cb.Bakiye(app, k.Tam("sakin_id"), k.Metin("hesap")) : null;
        var tahakkuk = !k.Bos("tahakkuk_id") ? app.Bul("tahakkuk", k.Tam("tahakkuk_id")) : null;
        // These three rows are always present; every later row is added only when its source field
        // is filled.
        var ciftler = new List<(string, string)>
        {
            ("Belge no", "**" + K(k["hareket_no"]) + "**"),
            ("Tarih", Tr.TarihBicim(k["tarih"])),
            ("Sakin", K(sakinAd))
        };
        // Only these three types are money coming in. For example, emanet_iade gives false, so the
        // relative row is labelled "Teslim alan".
        var gelen = tur == "tahsilat" || tur == "emanet_yatirma" || tur == "depozito_alindi";
        if (yakin is not null) ciftler.Add((gelen ? "Ödeyen" : "Teslim alan", K(yakin["ad_soyad"]) + " (" + app.Goster("yakin", "yakinlik", yakin["yakinlik"]) + ")"));
        ciftler.Add(("Hareket", app.Goster("cari_hareket", "tur", tur) + (k.Bos("harcama_kalemi") ? "" : " · " + app.Goster("cari_hareket", "harcama_kalemi", k["harcama_kalemi"]))));
        if (!k.Bos("odeme_yontemi")) ciftler.Add(("Ödeme yöntemi", app.Goster("cari_hareket", "odeme_yontemi", k["odeme_yontemi"])));
        if (tahakkuk is not null) ciftler.Add(("İlgili tahakkuk", K(tahakkuk["belge_no"]) + " · " + tahakkuk.Metin("donem") + " · kalan " + Tr.ParaBicim(tahakkuk.Ondalik("kalan"))));
        ciftler.Add(("Tutar", "**" + Tr.ParaBicim(tutar) + "**"));
        // Repeats the amount in words beside the formatted figure.
        ciftler.Add(("Yazıyla", Tr.Yaziyla(tutar)));
        if (bakiyeSonra.HasValue) ciftler.Add(("İşlem sonrası bakiye", Tr.ParaBicim(bakiyeSonra.Value)));
        if (!k.Bos("aciklama")) ciftler.Add(("Açıklama", K(k["aciklama"])));

        b.Kutu(baslik, x => x.TanimTablosu(ciftler));
        var islemci = !k.Bos("islem_yapan_id") ? app.GorunumAdi("personel", k.Tam("islem_yapan_id")) : "";
        var tanik = !k.Bos("tanik_id") ? app.GorunumAdi("personel", k.Tam("tanik_id")) : "";
        // For held-money spending both signatures belong to staff: the person who made the spend
        // and a witness. For incoming types the institution signs as receiver and the relative as
        // payer; for refunds and every other type the institution hands over and the relative
        // receives. An empty staff name is passed as null, not as an empty string.
        b.Imzalar(
            new Imza(tur == "emanet_harcama" ? "İşlemi yapan personel" : gelen ? "Teslim alan (kurum)" : "Teslim eden (kurum)", islemci.Length > 0 ? islemci : null),
            tur == "emanet_harcama" ? new Imza("Tanık personel", tanik.Length > 0 ? tanik : null) : new Imza(gelen ? "Ödeyen / teslim eden" : "Teslim alan", yakin?.Metin("ad_soyad")));
        // The extra note is printed only for spending from held money.
        if (tur == "emanet_harcama") b.Not("Sakinin emanet parasından yapılan harcamadır; fiş aslı dosyada saklanır. Emanet ekstresi aileye ayrıca verilir.");
    }
}
