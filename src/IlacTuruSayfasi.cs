/*
 * Builds the medication round page for residents whose status is in the facility. It reads the
 * date, block, tab and time slice from the page parameters, and it redraws itself by writing those
 * values back and refreshing. Beds and residents are loaded once, filtered by block and sorted by
 * bed code. The day's non-PRN dose slots for those residents then feed three tabs: a per-resident
 * round with record buttons, a PRN tab that checks recent administrations against limits, and a
 * summary of counts and open doses. Every write runs through Dene, which announces the change and
 * redraws, and each write needs a staff member logged in on the tablet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Veri;

namespace BrameLor;

/// <summary>
/// Stateless; each call to Ciz rebuilds the whole page from the database and the page parameters.
/// </summary>
public static class IlacTuruSayfasi
{
    /// <summary>
    /// Returns a SayfaIcerigi holding the page body and one action button. A control change never
    /// edits the tree in place; it goes through Degistir to b.Yenile, which calls this method
    /// again.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var bugun = Tr.Bugun();
        // A missing or unparsable "tarih" parameter falls back to today. A parsed one is
        // reformatted with Cb.Tarih because tarih and bugun are later compared as plain strings.
        var tarih = Tr.TarihCoz(Cb.M(b.Al("tarih", ""))) is { } secilen ? Cb.Tarih(secilen) : bugun;
        var blok = Cb.M(b.Al("blok", ""));
        var sekme = Cb.M(b.Al("sekme", "tur"));
        var dilim = Cb.M(b.Al("dilim", ""));

        // Any unknown tab value becomes "tur", so exactly one of the three branches at the bottom
        // renders.
        if (sekme != "tur" && sekme != "prn" && sekme != "ozet")
            sekme = "tur";

        // Günlük bakım; bugün açıksa eksik doz slotları üretilir.
        Cb.GunlukBakim(app);
        // Slot generation runs on its own only when today is shown. Other dates depend on the
        // "Eksik doz slotlarını üret" button, which uses the selected date.
        if (tarih == bugun)
            Cb.SlotUret(app, bugun);

        var aktifPersonel = Cb.TabletPersonel(app);
        // Sector settings with their fallbacks: the on-time tolerance (60 min), the lateness after
        // which a reason field appears (120 min), and the stock days that trigger a warning (7).
        var tolerans = app.SektorAyarTam("ilac_tolerans_dk", 60);
        var kacirma = app.SektorAyarTam("ilac_kacirma_dk", 120);
        var uyariGun = app.SektorAyarTam("ilac_uyari_gun", 7);
        var simdi = Saat.Simdi;

        // Beds are keyed by id so each resident's yatak_id resolves in one lookup. The same values
        // also feed the block picker.
        var yataklar = app.Listele("yatak", new Kosul(), "kod ASC").ToDictionary(y => y.Id);
        var sakinler = new List<(Kayit S, Kayit? Yatak)>();
        foreach (var s in app.Listele("sakin", new Kosul { ["durum"] = Cb.Kurumda }, "ad_soyad ASC"))
        {
            // A resident with no matching bed gets a null Yatak. Under a block filter such
            // residents are dropped, because "" never equals a non-empty block.
            var yat = yataklar.GetValueOrDefault(s.Tam("yatak_id"));
            if (blok.Length > 0 && (yat?.Metin("blok") ?? "") != blok)
                continue;
            sakinler.Add((s, yat));
        }
        // Ordinal sort by bed code. Residents without a bed sort as "zz", so they come after codes
        // such as "A-101", which compare lower ordinally.
        sakinler = sakinler.OrderBy(x => x.Yatak?.Metin("kod") ?? "zz", StringComparer.Ordinal).ToList();
        // Resident lookup by id. Slots and PRN orders of residents outside the filtered list are
        // skipped through it.
        var sakinSoz = sakinler.ToDictionary(x => x.S.Id);

        // Slotlar + doz dilimleri + tur yerleşimi için ilaç detayı.
        var orderlar = new Dictionary<long, Kayit>();
        // Memoized order lookup. An order that is not found is cached as null, and callers check
        // for that. Slots reach the round only with a non-null order, so the later `!` relies on
        // that check.
        Kayit? Order(long id)
        {
            if (!orderlar.TryGetValue(id, out var o))
                orderlar[id] = o = app.Bul("ilac_order", id)!;
            return o;
        }
        var personelAd = new Dictionary<long, string>();
        // Id 0 means no person and yields an empty string. Other names are fetched once and cached
        // for the whole render.
        string Kisi(long id)
        {
            if (id == 0) return "";
            if (!personelAd.TryGetValue(id, out var a)) personelAd[id] = a = app.GorunumAdi("personel", id);
            return a;
        }
        // Absolute distance in seconds between now and a slice on today's date. For example, slice
        // "08:00" at 08:20 gives 1200. It is used only to preselect the nearest slice.
        double Fark(string s)
        {
            var hedef = Cb.ZamanCoz(bugun + " " + s + ":00");
            return Math.Abs((hedef - simdi).TotalSeconds);
        }

        var tumSlotlar = new List<Kayit>();
        // Takes every slot whose planned time falls within the selected day, in planned-time then
        // id order. That order carries into tumSlotlar and dilimler.
        foreach (var u in app.Listele("ilac_uygulama", new Kosul
        {
            ["planlanan_zaman >="] = tarih + " 00:00:00",
            ["planlanan_zaman <="] = tarih + " 23:59:59"
        }, "planlanan_zaman ASC, id ASC"))
        {
            var o = Order(u.Tam("order_id"));
            // PRN orders have their own tab. Missing orders and residents outside the filter are
            // also left out, so every later count works on this reduced set.
            if (o is null || o.Metin("siklik") == "prn" || !sakinSoz.ContainsKey(u.Tam("sakin_id")))
                continue;
            tumSlotlar.Add(u);
        }

        // Distinct planned times of the day, sorted ordinally. They become the slice choices.
        var dilimler = tumSlotlar.Select(u => Cb.SaatKismi(u["planlanan_zaman"])).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        // An empty slice, or one not in today's list (other than "tum"), falls back to "tum". On
        // today with slots, it falls back to the slice nearest now instead. For example, with
        // 08:00, 13:00 and 20:00 at 12:10, it picks 13:00. Ties keep the earlier slice because
        // OrderBy is stable.
        if (dilim.Length == 0 || dilim != "tum" && !dilimler.Contains(dilim))
        {
            dilim = "tum";
            if (tarih == bugun && dilimler.Count > 0)
                dilim = dilimler.OrderBy(Fark).First();
        }

        // Tolerans aşıldığı hâlde hâlâ planlı duran doz.
        bool Gecikti(Kayit u) => u.Metin("durum") == "planli"
            && Cb.ZamanCoz(u["planlanan_zaman"]) < simdi.AddMinutes(-tolerans);

        // All four filter values are written back before one is overridden, so a change to one
        // control keeps the others. Today's date and an empty block are stored as null, so they
        // take their defaults on the next render.
        void Degistir(string ad, string deger)
        {
            b.Parametreler["tarih"] = tarih != bugun ? tarih : null!;
            b.Parametreler["blok"] = blok.Length > 0 ? blok : null!;
            b.Parametreler["sekme"] = sekme;
            b.Parametreler["dilim"] = dilim;
            b.Parametreler[ad] = deger;
            b.Yenile();
        }

        // Every section is appended here in order; this becomes the page body at the end.
        var ana = Ui.Dikey(16);
        ana.Children.Add(CbArayuz.TabletKutu(app, b));

        var tarihGirdi = Ui.Tarih("Tarih", Cb.TarihCoz(tarih));
        tarihGirdi.Width = 180;
        tarihGirdi.Degisti += (_, _) =>
        {
            // Only a date that differs from the current one triggers a redraw, so choosing the
            // same day again does nothing.
            if (tarihGirdi.Deger is { } t && Cb.Tarih(t) != tarih) Degistir("tarih", Cb.Tarih(t));
        };
        var blokSecim = Ui.Secim("Blok", CbArayuz.Bloklar(yataklar.Values), blok.Length > 0 ? blok : null, "Tüm bloklar");
        blokSecim.Width = 170;
        blokSecim.Degisti += (_, _) => Degistir("blok", blokSecim.SeciliDeger!);
        // The choices are "tum" followed by the day's slices. dilim was normalized above, so the
        // preselected value is always among them.
        var dilimSecim = Ui.Secim("Saat dilimi", new[] { new SecimOgesi("tum", "Tüm gün") }
            .Concat(dilimler.Select(s => new SecimOgesi(s, s))), dilim);
        dilimSecim.Width = 150;
        dilimSecim.Degisti += (_, _) => Degistir("dilim", dilimSecim.SeciliDeger!);
        ana.Children.Add(Ui.Kart(Ui.Yatay(12, tarihGirdi, blokSecim, dilimSecim), null, null, null, new Thickness(16, 12, 16, 12)));

        // Each segment redraws through Degistir with only the tab changed.
        ana.Children.Add(Ui.Segment(new (string, bool, Action)[]
        {
            ("İlaç turu", sekme == "tur", () => Degistir("sekme", "tur")),
            ("Gerektiğinde (PRN)", sekme == "prn", () => Degistir("sekme", "prn")),
            ("Tur özeti", sekme == "ozet", () => Degistir("sekme", "ozet"))
        }));

        // Without a tablet login the lists still render, but every record button fails in
        // IzinliPersonel.
        if (aktifPersonel is null)
            ana.Children.Add(Ui.Uyari("Doz kaydı için önce PIN ile tablette oturum açın. Liste salt okunur görünür.", "bilgi"));

        // Active staff with the double-approval right, minus the logged-in person, so nobody can
        // be their own second approver. Ids are stored as culture-formatted strings and are parsed
        // back with Cevir.Tam when used.
        var onaycilar = app.Listele("personel", new Kosul { ["aktif"] = 1, ["cift_onay_yetkisi"] = 1 }, "ad_soyad ASC")
            .Where(p => aktifPersonel is null || p.Id != aktifPersonel.Id)
            .Select(p => new SecimOgesi(p.Id.ToString(Tr.Kultur), p.Metin("ad_soyad"))).ToList();
        // Options for the "could not give" codes in Cb.Gerekceli, each with its display label for
        // the durum field.
        var gerekceler = Cb.Gerekceli.Select(g => new SecimOgesi(g, app.Goster("ilac_uygulama", "durum", g))).ToList();

        // Resident header. Badges appear for a non-active status, high or very high fall risk, and
        // a diet other than normal. Then come the name link, the bed code or "Gündüzlü", the last
        // vital, the photo, and an allergy warning only when the allergy text is non-empty.
        UIElement SakinBasligi(Kayit s, Kayit? yat)
        {
            var rozetler = new List<UIElement>();
            if (s.Metin("durum") != "aktif")
                rozetler.Add(Ui.Rozet(app.Goster("sakin", "durum", s.Metin("durum")), "sari", true));
            if (s.Metin("dusme_riski") is "yuksek" or "cok_yuksek")
                rozetler.Add(Ui.Rozet("Düşme riski", "turuncu", true));
            if (!s.Bos("diyet") && s.Metin("diyet") != "normal")
                rozetler.Add(Ui.Rozet(app.Goster("sakin", "diyet", s.Metin("diyet")), "mavi", true));

            var vital = Cb.SonVital(app, s.Id);
            var sid = s.Id;
            var ad = Ui.Baglanti(s.Metin("ad_soyad"), () => Gezgin.Ac("sakin", sid));
            var ust = new WrapPanel();
            ad.Margin = new Thickness(0, 0, 8, 0);
            ust.Children.Add(ad);
            var kod = Ui.Yazi(yat?.Metin("kod") ?? "Gündüzlü", true, 13);
            kod.Margin = new Thickness(0, 0, 8, 0);
            kod.VerticalAlignment = VerticalAlignment.Center;
            ust.Children.Add(kod);
            foreach (var r in rozetler)
            {
                if (r is FrameworkElement fe)
                    fe.Margin = new Thickness(0, 0, 6, 0);
                ust.Children.Add(r);
            }
            var vitalYazi = Ui.Yazi("Son vital: " + (vital is not null ? Cb.VitalOzet(vital) + " · " + Tr.TarihSaatBicim(vital["zaman"]) : "—"), true, 12, italik: true);
            var metin = Ui.Dikey(2, ust, vitalYazi);

            var izgara = new Grid();
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            izgara.ColumnDefinitions.Add(new ColumnDefinition());
            var foto = Foto(app, s);
            foto.Margin = new Thickness(0, 0, 10, 0);
            foto.VerticalAlignment = VerticalAlignment.Top;
            izgara.Children.Add(foto);
            Grid.SetColumn(metin, 1);
            izgara.Children.Add(metin);

            var kutu = Ui.Dikey(8, izgara);
            if (Cb.M(s["alerjiler"]).Length > 0)
                kutu.Children.Add(Ui.Uyari("ALERJİ: " + s.Metin("alerjiler"), "hata"));
            return kutu;
        }

        // Medicine line. The amount and unit appear only when doz is set. The count suffix appears
        // only when doz_adet is not 1; for example, doz_adet 2 adds " (2 adet)". A meal condition
        // is shown only when it is set and is not "farketmez".
        UIElement IlacBilgisi(Kayit o, Kayit s)
        {
            var doz = (!Cevir.NullVeyaBos(o["doz"]) ? Tr.SayiKisa(o.Ondalik("doz"), 2) + " " + app.Goster("ilac_order", "birim", o.Metin("birim")) : "")
                + (o.Ondalik("doz_adet") != 1m ? " (" + Tr.SayiKisa(o.Ondalik("doz_adet"), 2) + " adet)" : "");
            var yol = app.Goster("ilac_order", "yol", o.Metin("yol"))
                + (!o.Bos("ac_tok") && o.Metin("ac_tok") != "farketmez" ? " · " + app.Goster("ilac_order", "ac_tok", o.Metin("ac_tok")) : "");

            var w = new WrapPanel();
            void Ekle(UIElement e)
            {
                if (e is FrameworkElement fe)
                    fe.Margin = new Thickness(0, 0, 6, 2);
                w.Children.Add(e);
            }

            var baslik = Ui.ZenginYazi((o.Metin("ilac_adi"), true), " " + doz + " · " + yol);
            baslik.Margin = new Thickness(0, 0, 8, 2);
            w.Children.Add(baslik);
            // Insulin double-check orders get a fixed label; other double-check orders show their
            // prescription type.
            if (o.Bool("cift_onay_gerekli"))
                Ekle(Ui.Rozet(o.Metin("form") == "insulin"
                    ? "İnsülin · çift onay"
                    : app.Goster("ilac_order", "recete_turu", o.Metin("recete_turu")) + " · çift onay", "mor", true));

            var kalanGun = o.TamVeyaNull("kalan_gun");
            // When a stock quantity is recorded and is below one dose's count, the line shows out
            // of stock. Otherwise a known kalan_gun at or under uyariGun shows a low-stock badge;
            // for example, 5 ≤ 7 shows "Stok ~5 gün". No stock value and no kalan_gun means no
            // badge.
            if (!Cevir.NullVeyaBos(o["stok_miktar"]) && o.Ondalik("stok_miktar") < o.Ondalik("doz_adet"))
            {
                Ekle(Ui.Rozet("Stok yok", "kirmizi", true));
            }
            else if (kalanGun.HasValue && kalanGun.Value <= uyariGun)
            {
                Ekle(Ui.Rozet("Stok ~" + kalanGun + " gün", "sari", true));
                // The WhatsApp link appears only for family-supplied stock whose primary relative
                // has a phone.
                if (o.Metin("stok_kaynagi") == "aile_getirir")
                {
                    var yakin = Cb.BirincilYakin(app, s.Id);
                    if (yakin is not null && Cb.M(yakin["telefon"]).Length > 0)
                    {
                        var wa = Cb.Wa(yakin["telefon"], "Sayın " + yakin.Metin("ad_soyad") + ", " + s.Metin("ad_soyad") + " için "
                            + o.Metin("ilac_adi") + " ilacının yaklaşık " + kalanGun
                            + " günlük stoğu kaldı. Uygun olduğunuzda getirmenizi rica ederiz. " + app.Ayar("firma_adi", ""));
                        Ekle(Ui.Baglanti("İlaç getirin (WhatsApp)", () => Ileti.Baglanti(wa)));
                    }
                }
            }
            return w;
        }

        (List<UIElement> Alanlar, Func<decimal?> Olcum, Func<long> IkinciId, Func<string> IkinciPin) IkinciOnayAlanlari(Kayit o)
        {
            // Builds the extra inputs an order needs: a glucose field for insulin, and a
            // second-staff picker plus a PIN box when double approval is set. It returns closures,
            // so values typed after rendering are read at click time. Absent fields give a null
            // measurement and an empty PIN.
            var alanlar = new List<UIElement>();
            SayiAlani? olcum = null;
            SecimAlani? ikinci = null;
            SifreAlani? pin = null;
            if (o.Metin("form") == "insulin")
            {
                olcum = Ui.Sayi(null, null, 0, "mg/dL", false, null, null, 20, 700);
                olcum.Width = 130;
                olcum.ToolTip = "Kan şekeri (KŞ)";
                alanlar.Add(olcum);
            }
            if (o.Bool("cift_onay_gerekli"))
            {
                ikinci = Ui.Secim(null, onaycilar, null, "2. personel…");
                ikinci.Width = 160;
                pin = Ui.Sifre(null);
                pin.Width = 90;
                pin.ToolTip = "İkinci personel PIN";
                alanlar.Add(ikinci);
                alanlar.Add(pin);
            }
            return (alanlar, () => olcum?.Deger, () => Cevir.Tam(ikinci?.SeciliDeger), () => pin?.Deger ?? "");
        }

        // Runs a write through CbArayuz.Dene and announces an ilac_uygulama change only when that
        // call reports success. It then redraws with the current slice in every case, so the list
        // shows the stored state after success or failure.
        void Dene(Action islem)
        {
            if (CbArayuz.Dene(app, islem))
                KayitIslemleri.Duyur("ilac_uygulama", 0);
            Degistir("dilim", dilim);
        }

        // Uygulamayı kaydeden personel tablette girişli olmalı.
        Kayit IzinliPersonel() => Cb.TabletPersonel(app)
            ?? throw new Hata("Önce PIN ile tablette oturum açın; kayıt uygulayan personelin adına düşer.");

        // A second-staff id of 0 means none was chosen and gives null. Otherwise the PIN is
        // checked first; if Cb.PinDogrula throws, the save that follows never runs.
        long? IkinciOnayi(long ikinciId, string pin)
        {
            if (ikinciId == 0) return null;
            Cb.PinDogrula(app, ikinciId, Cb.M(pin));
            return ikinciId;
        }

        // Generates slots for the selected date, not just today, and reports how many were
        // created.
        var bugunKomut = Ui.Buton("Eksik doz slotlarını üret", "hayalet", "yenile", () => Dene(() =>
        {
            var u = Cb.SlotUret(app, tarih);
            app.Bildir("basari", u > 0 ? $"{u} doz slotu üretildi." : "Eksik doz slotu yok.");
        }));

        if (sekme == "tur")
        {
            // Shows doses in the chosen slice plus overdue doses from any slice. An 08:00 dose
            // still planned at 13:00 therefore appears in the 13:00 view, which needs a tolerance
            // under five hours.
            var gunDozlari = tumSlotlar.Where(u => dilim == "tum" || Cb.SaatKismi(u["planlanan_zaman"]) == dilim || Gecikti(u)).ToList();
            // The overdue count is a subset of the pending count, because overdue requires status
            // "planli". "Bugün verilen" uses all day slots regardless of slice.
            var bu = gunDozlari.Count(Gecikti);
            var bekleyen = gunDozlari.Count(u => u.Metin("durum") == "planli");
            ana.Children.Add(Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Bu dilimde bekleyen", bekleyen.ToString(Tr.Kultur), "saat", "mavi", dilim == "tum" ? "Tüm gün" : dilim + " (± " + tolerans + " dk)"),
                Ui.Istatistik("Geciken doz", bu.ToString(Tr.Kultur), "uyari", bu > 0 ? "kirmizi" : "yesil", "Tolerans aşıldı"),
                Ui.Istatistik("Bugün verilen", tumSlotlar.Count(u => Cb.Verildi.Contains(u.Metin("durum"))).ToString(Tr.Kultur), "tik", "yesil")
            }, 3, 16, 200));

            // Sakin başına kart; geciken dozlar önce, sonra planlanan saat sırasıyla.
            var kartlar = new List<UIElement>();
            foreach (var (s, yat) in sakinler)
            {
                // Overdue doses come first, then planned-time string order.
                var sira = gunDozlari
                    .Where(u => u.Tam("sakin_id") == s.Id)
                    .OrderBy(u => Gecikti(u) ? 0 : 1)
                    .ThenBy(u => u.Metin("planlanan_zaman"), StringComparer.Ordinal).ToList();
                // Residents with no dose in this view get no card.
                if (sira.Count == 0) continue;

                var gecikenVar = sira.Any(Gecikti);
                var y = Ui.Dikey(10);
                y.Children.Add(SakinBasligi(s, yat));
                foreach (var o in sira)
                {
                    var ilac = Order(o.Tam("order_id"))!;
                    var saat = Cb.SaatKismi(o["planlanan_zaman"]);
                    var gec = Gecikti(o);
                    UIElement bilgi;
                    if (o.Metin("durum") == "planli")
                    {
                        // Minutes since the planned time, rounded away from zero (125.5 becomes
                        // 126), and negative for future doses. Only values above kacirma (120 by
                        // default) add the delay reason field.
                        var gecenDk = (long)Math.Round((simdi - Cb.ZamanCoz(o["planlanan_zaman"])).TotalMinutes, MidpointRounding.AwayFromZero);
                        var kacirildi = gecenDk > kacirma;

                        var (dugmeler, olcum, ikinciId, ikinciPin) = IkinciOnayAlanlari(ilac);
                        MetinAlani? neden = null;
                        if (kacirildi)
                        {
                            neden = Ui.Metin(null, null, "Gecikme nedeni");
                            neden.Width = 170;
                            dugmeler.Add(neden);
                        }
                        // The id is copied into a local so each button's closure keeps its own
                        // slot.
                        var slotId = o.Id;
                        var verildi = Ui.Buton("Verildi", "basari", "tik", () => Dene(() =>
                        {
                            // The staff check and second approval come first. The slot is then
                            // reloaded and must still be "planli", so a dose recorded elsewhere
                            // since this render is not overwritten.
                            var p = IzinliPersonel();
                            var ikinci = IkinciOnayi(ikinciId(), ikinciPin());
                            var slot = app.Bul("ilac_uygulama", slotId);
                            if (slot is null || slot.Metin("durum") != "planli")
                                throw new Hata("Doz bulunamadı ya da daha önce işlenmiş.");
                            var neden2 = Cb.M(neden?.Deger);
                            // A delay reason is stored only when typed. The measurement and second
                            // approver are null when their fields were absent.
                            app.Kaydet("ilac_uygulama", new Kayit
                            {
                                ["durum"] = "verildi",
                                ["uygulama_zamani"] = Tr.Simdi(),
                                ["uygulayan_id"] = p.Id,
                                ["ikinci_onaylayan_id"] = ikinci,
                                ["olcum_degeri"] = olcum(),
                                ["aciklama"] = neden2.Length > 0 ? neden2 : null
                            }, slotId);
                            // The status is read back from the store after saving rather than
                            // taken from the value just written.
                            Bildir(app, slot, slotId);
                        }));
                        dugmeler.Add(verildi);

                        var gerekce = Ui.Secim(null, gerekceler, null, "Gerekçe…");
                        gerekce.Width = 160;
                        var gAciklama = Ui.Metin(null, null, "Açıklama");
                        gAciklama.Width = 170;
                        var kaydet = Ui.Buton("Kaydet", "ikincil", null, () => Dene(() =>
                        {
                            var p = IzinliPersonel();
                            var slot = app.Bul("ilac_uygulama", slotId);
                            if (slot is null || slot.Metin("durum") != "planli")
                                throw new Hata("Doz bulunamadı ya da daha önce işlenmiş.");
                            var g = Cb.M(gerekce.SeciliDeger);
                            // The placeholder leaves the value empty, which is not in
                            // Cb.Gerekceli, so a reason must be picked before saving.
                            if (!Cb.Gerekceli.Contains(g))
                                throw new Hata("Verilemedi gerekçesini seçin.");
                            var ack = Cb.M(gAciklama.Deger);
                            app.Kaydet("ilac_uygulama", new Kayit
                            {
                                ["durum"] = g,
                                ["uygulama_zamani"] = Tr.Simdi(),
                                ["uygulayan_id"] = p.Id,
                                ["aciklama"] = ack.Length > 0 ? ack : null
                            }, slotId);
                            Bildir(app, slot, slotId);
                        }));
                        var gPanel = CbArayuz.Dugmeler(new UIElement[] { gerekce, gAciklama, kaydet });
                        // The reason panel starts hidden. "Verilemedi…" toggles it in place
                        // without redrawing, so typed values survive the toggle.
                        gPanel.Visibility = Visibility.Collapsed;
                        var verilemedi = Ui.Buton("Verilemedi…", "hayalet", null, () => gPanel.Visibility =
                            gPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
                        dugmeler.Add(verilemedi);

                        bilgi = Ui.Dikey(4, CbArayuz.Dugmeler(dugmeler), gPanel);
                    }
                    else
                    {
                        // "verildi" shows green, other given statuses yellow, hospital leave and
                        // cancelled gray, and any other reason orange.
                        var durum = o.Metin("durum");
                        string renk;
                        if (Cb.Verildi.Contains(durum))
                            renk = durum == "verildi" ? "yesil" : "sari";
                        else
                            renk = durum is "izinde_hastanede" or "iptal" ? "gri" : "turuncu";
                        var bilgiY = new WrapPanel();
                        var rozet = Ui.Rozet(app.Goster("ilac_uygulama", "durum", durum), renk, true);
                        rozet.Margin = new Thickness(0, 0, 8, 0);
                        bilgiY.Children.Add(rozet);
                        if (!o.Bos("uygulama_zamani"))
                        {
                            var zaman = Ui.Yazi(Cb.SaatKismi(o["uygulama_zamani"]) + " · " + Kisi(o.Tam("uygulayan_id")) +
                                (!o.Bos("ikinci_onaylayan_id") ? " + " + Kisi(o.Tam("ikinci_onaylayan_id")) : ""), true, 12);
                            zaman.VerticalAlignment = VerticalAlignment.Center;
                            zaman.Margin = new Thickness(0, 0, 8, 0);
                            bilgiY.Children.Add(zaman);
                        }
                        if (!Cevir.NullVeyaBos(o["olcum_degeri"]))
                        {
                            // The glucose value is shown as an integer.
                            var ks = Ui.Yazi("KŞ " + o.Tam("olcum_degeri"), false, 12);
                            ks.VerticalAlignment = VerticalAlignment.Center;
                            bilgiY.Children.Add(ks);
                        }
                        bilgi = bilgiY;
                    }
                    // Only overdue doses get the "gecikti" caption and a red time.
                    y.Children.Add(DozSatiri(saat, gec ? "gecikti" : null, IlacBilgisi(ilac, s), bilgi, gec));
                }
                kartlar.Add(KartCercevesi(y, gecikenVar));
            }
            ana.Children.Add(kartlar.Count > 0
                ? Ui.Izgara(kartlar, 2, 16, 460)
                : Ui.Kart(Ui.Bos("Bu tarih ve dilimde doz yok. Aktif ilaç talimatlarını kontrol edin.", "saglik")));
        }
        else if (sekme == "prn")
        {
            var kartlar = new List<UIElement>();
            // Active PRN orders, skipping residents removed by the block or status filter.
            foreach (var o in app.Listele("ilac_order", new Kosul { ["durum"] = "aktif", ["siklik"] = "prn" }, "sakin_id ASC"))
            {
                if (!sakinSoz.TryGetValue(o.Tam("sakin_id"), out var kayit)) continue;
                var (s, yat) = kayit;

                // Son 24 saatteki kullanım ve en son veriliş zamanı.
                var son24 = app.Db.DegerTam(
                    "SELECT COUNT(*) FROM `ilac_uygulama` WHERE `order_id` = ? AND `durum` IN ('verildi','gec_verildi') AND `uygulama_zamani` > ?",
                    o.Id, Cb.Zaman(simdi.AddDays(-1)));
                // The most recent given time over all history is used, not only the last 24 hours.
                var sonZaman = app.Db.DegerMetin(
                    "SELECT MAX(`uygulama_zamani`) FROM `ilac_uygulama` WHERE `order_id` = ? AND `durum` IN ('verildi','gec_verildi')", o.Id);
                // Hours still left before the minimum interval has passed. For example, a 6-hour
                // minimum with the last dose 4.5 hours ago leaves 1.5, which blocks; no prior dose
                // gives 0.
                decimal kalan = !string.IsNullOrEmpty(sonZaman)
                    ? o.Ondalik("prn_min_aralik_saat") - (decimal)(simdi - Cb.ZamanCoz(sonZaman)).TotalHours
                    : 0;
                // A full 24-hour count or an unfinished interval marks the limit. Giving the dose
                // is still possible, but the button turns to the danger style and a justification
                // field appears.
                var limitDoldu = son24 >= o.Tam("prn_max_24s") || kalan > 0;

                var durumSatiri = Ui.ZenginYazi(
                    "Son 24 saat: ", (son24 + " / " + o.Tam("prn_max_24s"), true),
                    " · Son veriliş: " + (!string.IsNullOrEmpty(sonZaman) ? Tr.TarihSaatBicim(sonZaman) : "—")
                    + " · En kısa aralık " + Tr.SayiKisa(o.Ondalik("prn_min_aralik_saat"), 4) + " saat");

                var orderId = o.Id;
                var neden = Ui.Metin(null, null, "Neden (ör. ağrı 6/10)");
                neden.Width = 190;
                var limitGerekce = limitDoldu ? Ui.Metin(null, null, "Limit aşımı gerekçesi (hemşire)") : null;
                if (limitGerekce is not null) limitGerekce.Width = 220;

                var y = Ui.Dikey(4, IlacBilgisi(o, s));
                if (!o.Bos("prn_endikasyon"))
                    y.Children.Add(Ui.Yazi("Endikasyon: " + o.Metin("prn_endikasyon"), false, 12, italik: true));
                y.Children.Add(durumSatiri);
                if (limitDoldu)
                {
                    // The 24-hour reason wins when both apply. Math.Max keeps the shown remainder
                    // from going negative.
                    var sinir = Ui.Rozet(son24 >= o.Tam("prn_max_24s") ? "24 saat sınırı doldu" : "Aralık dolmadı (" + Tr.SayiKisa(Math.Max(0, kalan), 1) + " sa)", "kirmizi", true);
                    sinir.HorizontalAlignment = HorizontalAlignment.Left;
                    y.Children.Add(sinir);
                }

                var (ikinciPanel, olcum, ikinciId, ikinciPin) = IkinciOnayAlanlari(o);
                var satir = new List<UIElement> { neden };
                satir.AddRange(ikinciPanel);
                if (limitGerekce is not null) satir.Add(limitGerekce);
                var ver = Ui.Buton("Ver", limitDoldu ? "tehlike" : "basari", "tik", () => Dene(() =>
                {
                    var p = IzinliPersonel();
                    var ikinci = IkinciOnayi(ikinciId(), ikinciPin());
                    var n = Cb.M(neden.Deger);
                    var lim = Cb.M(limitGerekce?.Deger);
                    // A PRN dose creates a new record with no planned slot. Whether it counts as a
                    // limit overrun is read back from the saved record's limit_asimi, which
                    // decides between a warning and a success notice.
                    var uid = app.Kaydet("ilac_uygulama", new Kayit
                    {
                        ["order_id"] = orderId,
                        ["durum"] = "verildi",
                        ["uygulama_zamani"] = Tr.Simdi(),
                        ["uygulayan_id"] = p.Id,
                        ["ikinci_onaylayan_id"] = ikinci,
                        ["olcum_degeri"] = olcum(),
                        ["prn_neden"] = n.Length > 0 ? n : null,
                        ["aciklama"] = lim.Length > 0 ? lim : null
                    });
                    var yeni = app.Bul("ilac_uygulama", uid);
                    var asildi = yeni?.Bool("limit_asimi") == true;
                    app.Bildir(asildi ? "uyari" : "basari",
                        "PRN kaydedildi" + (asildi ? " (gerekçeli limit aşımı)" : "") + ". 1 saat sonra etkisini kaydedin.");
                }));
                satir.Add(ver);

                var kart = Ui.Dikey(10, SakinBasligi(s, yat), DozSatiri("PRN", null, y, CbArayuz.Dugmeler(satir), false));
                kartlar.Add(KartCercevesi(kart, false));
            }
            ana.Children.Add(kartlar.Count > 0
                ? Ui.Izgara(kartlar, 2, 16, 460)
                : Ui.Kart(Ui.Bos("Seçili blokta gerektiğinde verilecek (PRN) aktif talimat yok.", "saglik")));
        }
        else
        {
            // Summary counts cover every day slot regardless of the selected slice.
            int Say(string d) => tumSlotlar.Count(u => u.Metin("durum") == d);
            // Total of all reason statuses listed in Cb.Gerekceli.
            var durumSay = Cb.Gerekceli.Sum(Say);
            var hala = Say("planli");
            var atlanan = Say("atlandi");
            ana.Children.Add(Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Planlanan doz", tumSlotlar.Count.ToString(Tr.Kultur), "saglik", "mavi", Tr.TarihBicim(tarih)),
                Ui.Istatistik("Zamanında verildi", Say("verildi").ToString(Tr.Kultur), "tik", "yesil"),
                Ui.Istatistik("Geç verildi", Say("gec_verildi").ToString(Tr.Kultur), "saat", "sari"),
                Ui.Istatistik("Gerekçeli", durumSay.ToString(Tr.Kultur), "bilgi", "turuncu", "Reddetti, uyuyordu, kustu…"),
                Ui.Istatistik("Bekleyen", hala.ToString(Tr.Kultur), "zil", hala > 0 ? "kirmizi" : "yesil"),
                Ui.Istatistik("Atlandı", atlanan.ToString(Tr.Kultur), "uyari", atlanan > 0 ? "kirmizi" : "gri")
            }, 3, 16, 200));

            // Vardiya devri / hemşire kontrolü için: gün sonunda nelerin açık kaldığı.
            var gecken = tumSlotlar.Where(u => u.Metin("durum") == "planli")
                .Select(u => new object[]
                {
                    Cb.SaatKismi(u["planlanan_zaman"]),
                    sakinSoz.TryGetValue(u.Tam("sakin_id"), out var px) ? px.S.Metin("ad_soyad") : "",
                    Order(u.Tam("order_id"))?.Metin("ilac_adi") ?? "",
                    Gecikti(u) ? Ui.Rozet("Gecikti", "kirmizi", true) : Ui.Rozet("Bekliyor", "mavi", true)
                }).ToList();
            // Lists still-planned doses with time, resident, medicine and an overdue or waiting
            // badge. A missing resident or order shows an empty cell.
            ana.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Saat", false, "Auto"), "Sakin", "İlaç", new TabloSutunu("Durum", false, "Auto") }, gecken, null, null, "Açık doz kalmadı."),
                "Açık dozlar (vardiya sonunda hemşireye bildirin)"));
        }

        // The minute values in this hint come from the settings read above.
        ana.Children.Add(Ui.Ipucu("Program klinik karar vermez; kayıt ve hatırlatma yapar. Erken uygulama (± " + tolerans + " dk dışı) engellenir, geç uygulama \"geç verildi\" olur; " + kacirma + " dk üzeri gecikmede neden yazılır. Önceki günlerden kayıtsız kalan dozlar \"atlandı\" olarak işaretlenir."));

        // The slot generation button is attached as a page action rather than to the body.
        var icerik = new SayfaIcerigi(ana, null);
        icerik.Aksiyonlar.Add(bugunKomut);
        return icerik;
    }

    /// <summary>
    /// The slot and order are fetched again, so the notice reflects the stored status after the
    /// save.
    /// </summary>
    static void Bildir(Uygulama app, Kayit slot, long slotId) => app.Bildir("basari",
        app.GorunumAdi("sakin", slot.Tam("sakin_id")) + " · " + (app.Bul("ilac_order", slot.Tam("order_id"))?.Metin("ilac_adi") ?? "")
        + ": " + app.Goster("ilac_uygulama", "durum", app.Bul("ilac_uygulama", slotId)?.Metin("durum")));

    /// <summary>Saat + içerik bloğu dozlar, tablet satırı gibi; yalnız geciken dozda kırmızı saat.</summary>
    static UIElement DozSatiri(string saat, string? altSaat, UIElement bilgi, UIElement islem, bool gec)
    {
        // A fixed 58-unit time column sits on the left, and the info and actions stack on the
        // right.
        var satir = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        satir.ColumnDefinitions.Add(new ColumnDefinition());

        var sat = Ui.Dikey(0, Ui.Yazi(saat, false, 15, kalin: true));
        if (altSaat is not null)
        {
            var alt = Ui.Yazi(altSaat, false, 11);
            alt.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            sat.Children.Add(alt);
        }
        // The cast relies on the first child being the time text added above.
        if (gec)
            ((TextBlock)sat.Children[0]).SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        satir.Children.Add(sat);

        var icerik = Ui.Dikey(6, bilgi, islem);
        Grid.SetColumn(icerik, 1);
        satir.Children.Add(icerik);

        var cerceve = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Child = satir
        };
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return cerceve;
    }

    /// <summary>
    /// Cards holding overdue doses get a thick left border in the danger color; others keep the
    /// default card border.
    /// </summary>
    static UIElement KartCercevesi(UIElement icerik, bool kirmizi)
    {
        var kart = Ui.Kart(icerik, null, null, null, new Thickness(16, 14, 16, 14));
        kart.VerticalAlignment = VerticalAlignment.Top;
        if (kirmizi)
        {
            kart.BorderThickness = new Thickness(4, 1, 1, 1);
            kart.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
        }
        return kart;
    }

    /// <summary>Sakin fotoğrafı: varsa dairesel küçük resim, yoksa baş harfli avatar.</summary>
    public static FrameworkElement Foto(Uygulama app, Kayit s)
    {
        // An empty photo field skips the file lookup, and a path that does not exist falls back to
        // the avatar.
        var yol = s.Bos("fotograf") ? null : app.DosyaYolu(s.Metin("fotograf"));
        if (yol is not null && File.Exists(yol))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the image fully at EndInit, so the file is not kept open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 80;   // tablet belleğini koru: küçük kopyayı belleğe al
                bmp.UriSource = new Uri(yol);
                bmp.EndInit();
                var resim = new Image { Source = bmp, Width = 40, Height = 40, Stretch = Stretch.UniformToFill };
                return new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), ClipToBounds = true, Child = resim };
            }
            catch { /* bozuk/erişilemeyen dosya: avatara dön */ }
        }
        // Used when there is no photo, or when loading it threw.
        return Ui.Avatar(s.Metin("ad_soyad"), 40, "ana");
    }
}
