/*
 * Applies the care-home rules behind residents, beds, movements, assessments, medication, care
 * notes, incidents, documents and billing. The *Once methods normalize an incoming Kayit or throw
 * Hata, the *Sonra methods update related rows afterwards, and the *SilOnce methods refuse
 * deletions. Movement rows drive the rest: SakinDurumYenile replays them into the resident's
 * status, which then feeds YatakDurumYenile for beds and SakinSlotYenile for dose slots.
 * GunKodlari turns the same rows into one code per day, used both for slot generation and for
 * HakedisSatir and AileTahakkukSatir pricing. Tablet sessions and view throttling live in
 * ConditionalWeakTable maps keyed by the Uygulama instance.
 */
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using CY.Veri;

namespace BrameLor;

public static class Cb
{
    /// <summary>
    /// Every parse and format below uses this culture, so stored dates stay "yyyy-MM-dd" and
    /// decimals use a dot whatever the server locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Midpoints round away from zero rather than to even: Yuvarla(2.345m, 2) gives 2.35 and
    /// Yuvarla(-0.5m, 0) gives -1. Money, stock and score rounding in this class all go through
    /// here.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);
    /// <summary>Metnin ilk 10 karakteri (yyyy-MM-dd tarih bölümü).</summary>
    public static string Gun(object? s) { var a = Cevir.Metin(s); return a.Length >= 10 ? a[..10] : a; }
    /// <summary>
    /// Null and DBNull both give an empty string, and anything else is trimmed, so "  5 " becomes
    /// "5"; callers use Length == 0 on the result as their blank test.
    /// </summary>
    public static string M(object? v) => v is null || v is DBNull ? string.Empty : Cevir.Metin(v).Trim();
    /// <summary>
    /// The incoming record wins whenever it has the key, even when that key holds null; only absent
    /// keys fall back to the previous version eski.
    /// </summary>
    public static object? D(Kayit k, Kayit? eski, string a) => k.ContainsKey(a) ? k[a] : eski?[a];
    /// <summary>
    /// Texts that match are equal; otherwise two numeric values within 0.0001 of each other are
    /// also equal, so 5 and "5.00" compare equal. TahakkukOnce and CariOnce use this to detect
    /// edits to locked fields.
    /// </summary>
    public static bool AyniDeger(object? e, object? y) => Cevir.Metin(e) == Cevir.Metin(y) || (Cevir.SayisalMi(e) && Cevir.SayisalMi(y) && Math.Abs(Cevir.Ondalik(e) - Cevir.Ondalik(y)) < 0.0001m);
    /// <summary>
    /// Only the first ten characters are parsed, so a full timestamp works too; empty or
    /// unparseable input falls back to Saat.Bugun instead of throwing, which keeps GunFark, Ekle
    /// and AySonu from failing on bad data.
    /// </summary>
    public static DateTime TarihCoz(object? t) => DateTime.TryParseExact(Gun(t), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : Saat.Bugun;
    /// <summary>
    /// A value Cevir.Tarih cannot read becomes Saat.Simdi, so time comparisons in the dose and care
    /// code treat it as the present moment.
    /// </summary>
    public static DateTime ZamanCoz(object? t) => Cevir.Tarih(t) ?? Saat.Simdi;
    public static string Zaman(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string Tarih(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Formats the moment that lies the given number of seconds from Saat.Simdi; negative input
    /// looks back, so -14 * 86400 gives the stamp fourteen days earlier.
    /// </summary>
    public static string ZamanFark(double saniye) => Zaman(Saat.Simdi.AddSeconds(saniye));
    /// <summary>
    /// Signed whole days from a to b, positive when b is later. Both sides go through TarihCoz, and
    /// rounding absorbs any fractional day.
    /// </summary>
    public static int GunFark(object? a, object? b) => (int)Math.Round((TarihCoz(b) - TarihCoz(a)).TotalDays, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Returns the date part only; gun may be negative, so Ekle(x, -1) gives the day before x.
    /// </summary>
    public static string Ekle(object? t, int gun) => Tarih(TarihCoz(t).AddDays(gun));
    /// <summary>
    /// DaysInMonth handles month lengths and leap years, so February gives day 29 in a leap year
    /// and 28 otherwise.
    /// </summary>
    public static string AySonu(object? t) { var d = TarihCoz(t); return Tarih(new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month))); }
    /// <summary>
    /// Returns the first and last day of a "yyyy-MM" month as date strings, substituting the
    /// previous month when the input is not usable.
    /// </summary>
    public static (string BasKati, string BitKati) AySinir(string? ay)
    {
        // Only exactly four digits, a dash and two digits match; extra text such as a day part
        // makes the match fail.
        var m = Regex.Match(ay ?? string.Empty, @"^(\d{4})-(\d{2})$");
        // On a failed match or a month outside 1..12, AddDays(1 - Day) first moves to day 1 of the
        // current month and only then steps back a month, so a day 31 never overflows into a
        // shorter month.
        if (!m.Success || int.Parse(m.Groups[2].Value, Inv) is < 1 or > 12) ay = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM", Inv);
        var bas = ay + "-01";
        return (bas, AySonu(bas));
    }

    /// <summary>
    /// A call with no user on Kimlik counts as the system itself; Yonetici and Rol then treat it as
    /// fully privileged, and DonemKilidiDenetle skips its warning for it.
    /// </summary>
    public static bool Sistem(Uygulama app) => app.Kimlik.Kullanici is null;
    public static bool Yonetici(Uygulama app) => Sistem(app) || app.Kimlik.Yonetici;
    /// <summary>
    /// Yonetici (and so the system caller) passes every role check; otherwise the caller's Rol must
    /// be one of the listed names, with a null Rol compared as an empty string.
    /// </summary>
    public static bool Rol(Uygulama app, params string[] roller) => Yonetici(app) || roller.Contains(app.Kimlik.Rol ?? string.Empty);
    /// <summary>
    /// Builds a comparison key used for allergy matching, duplicate active ingredients and
    /// wound-site grouping, so spacing, punctuation and Turkish letters do not block a match.
    /// </summary>
    public static string Norm(object? s)
    {
        var sb = new StringBuilder();
        // Lowercasing goes through Tr.TrKucuk before the letter mapping below is applied.
        foreach (var ch in Tr.TrKucuk(Cevir.Metin(s)))
        {
            // Only the listed accented letters are folded to ASCII; any other non-ASCII character
            // survives this step and is then dropped by the filter on the next line.
            var c = ch switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => ch };
            // Everything outside a-z and 0-9 is discarded, so "Ab-12 c" becomes "ab12c".
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9')) sb.Append(c);
        }
        return sb.ToString();
    }
    public static decimal? SayiCoz(object? v)
    {
        // Commas become dots before parsing, so "12,5" reads as 12.5.
        var s = M(v).Replace(',', '.');
        // An empty value, or text that still does not parse as a number, returns null instead of
        // zero so callers can tell missing from zero.
        return s.Length > 0 && decimal.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out var d) ? d : null;
    }
    /// <summary>
    /// Builds a chat link whose text parameter carries the message; callers test the result for
    /// emptiness to decide whether to offer a link at all.
    /// </summary>
    public static string Wa(object? tel, string mesaj)
    {
        var t = M(tel);
        // An empty phone gives an empty string; otherwise the number goes through
        // Tr.TelefonUluslararasi and the message is percent-escaped with Uri.EscapeDataString.
        return t.Length == 0 ? string.Empty : "https://wa.me/" + Tr.TelefonUluslararasi(t) + "?text=" + Uri.EscapeDataString(mesaj);
    }
    /// <summary>
    /// Takes one active relative, those with birincil_iletisim set sorting first and ties going to
    /// the lowest id; null when the resident has no active relative.
    /// </summary>
    public static Kayit? BirincilYakin(Uygulama app, long sakinId) =>
        app.Listele("yakin", new Kosul { ["sakin_id"] = sakinId, ["aktif"] = 1 }, "birincil_iletisim DESC, id ASC", 1).FirstOrDefault();

    // ---- Devam döngüsü ----
    public static bool HizmetYatili(object? hizmet) => Yatili.Contains(Cevir.Metin(hizmet));
    /// <summary>
    /// Whole years from the birth date to Saat.Bugun, or null when the date is empty or unreadable.
    /// </summary>
    public static long? Yas(object? dogum)
    {
        var f = Gun(dogum);
        if (f.Length == 0 || !DateTime.TryParseExact(f, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d)) return null;
        var bugun = Saat.Bugun;
        var yas = bugun.Year - d.Year;
        // One year is removed until this year's birthday is reached: born in month 6 day 10, the
        // age on month 6 day 9 is one less than the plain year difference.
        if (bugun.Month < d.Month || (bugun.Month == d.Month && bugun.Day < d.Day)) yas--;
        return yas;
    }

    /// <summary>En fazla günde bir kez: durum yenile + süresi dolan talimatları bitir + atlananları işaretle.</summary>
    public static void GunlukBakim(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // The stored marker holds the last Tr.Bugun() value this routine ran for; it is written
        // before any of the work, so the rest runs at most once per value of that day string.
        if (app.Ayar("cb_gunluk_bakim") == bugun) return;
        app.AyarYaz("cb_gunluk_bakim", bugun);
        // Only residents in a non-final status are refreshed; ayrildi and vefat rows are left
        // untouched.
        foreach (var s in app.Listele("sakin", new Kosul { ["durum"] = new[] { "on_kayit", "aktif", "izinde", "hastanede" } }))
            SakinDurumYenile(app, s.Id);
        // Active orders whose bitis lies before today are closed, and their open future slots are
        // cancelled from the current moment on.
        foreach (var o in app.Listele("ilac_order", new Kosul { ["durum"] = "aktif", ["bitis <"] = bugun }))
        {
            app.Db.Guncelle("ilac_order", new Kayit { ["durum"] = "bitti" }, o.Id);
            SlotIptal(app, o.Id, "Talimat süresi bitti");
        }
        // Runs after the refreshes so that any slot still planli with a planned time before
        // today's midnight becomes atlandi.
        AtlananIsaretle(app);
    }

    // ---- Yatak ----
    /// <summary>Ruhsat kapasitesi — aşılırsa kayıt reddedilir (ayar: ruhsat_kapasitesi_yatili / gunduzlu; 0 = kontrol yok).</summary>
    public static void KapasiteDenetle(Uygulama app, string hizmet, long? haricSakin)
    {
        var yatili = HizmetYatili(hizmet);
        // Counts residents of the same service family (yatılı or gündüzlü) whose status is in
        // Kurumda, so residents on leave or in hospital keep occupying capacity.
        var k = new Kosul { ["hizmet_turu"] = yatili ? Yatili : Gunduzlu, ["durum"] = Kurumda };
        // The resident being edited is left out of the count so that re-saving a resident who is
        // already inside does not count it twice.
        if (haricSakin is > 0) k["id !="] = haricSakin.Value;
        var dolu = app.Say("sakin", k);
        var cap = app.SektorAyarTam(yatili ? "ruhsat_kapasitesi_yatili" : "ruhsat_kapasitesi_gunduzlu", 0);
        // Adding this resident must not push the count past cap: with cap 40 and 40 counted it
        // throws, with 39 it passes. A cap of 0 or below never throws.
        if (cap > 0 && dolu + 1 > cap)
            throw new Hata($"Ruhsat kapasitesi aşılamaz: {(yatili ? "yatılı" : "gündüzlü")} kapasite {cap}, kurumda {dolu} sakin var. İzinde ve hastanede olan sakinler yatağını korur.");
    }
    /// <summary>
    /// Checks run in a fixed order and the first failure throws: bed exists, bed open, bed free,
    /// gender, service family, then group.
    /// </summary>
    public static void YatakUyum(Uygulama app, Kayit s, long yatakId, long? sakinId)
    {
        var y = app.Bul("yatak", yatakId) ?? throw new Hata("Seçilen yatak bulunamadı.");
        var kod = y.Metin("kod");
        if (y.Metin("durum") is "bakimda" or "kapali")
            throw new Hata($"{kod} yatağı {(y.Metin("durum") == "bakimda" ? "bakımda" : "kapalı")}; sakin atanamaz.");
        // Residents with an on_kayit status also hold the bed here, so a reserved bed cannot be
        // assigned to anybody else.
        var k = new Kosul { ["yatak_id"] = yatakId, ["durum"] = KurumdaVeOnKayit };
        // Excluding the resident being checked lets a resident keep or re-confirm their own bed.
        if (sakinId is > 0) k["id !="] = sakinId.Value;
        if (app.Listele("sakin", k, "id ASC", 1).FirstOrDefault() is { } dolu)
            throw new Hata($"{kod} yatağı {(dolu.Metin("durum") == "on_kayit" ? "ön kayıtlı başka bir sakine ayrılmış" : "dolu")} ({dolu.Metin("ad_soyad")}).");
        // Gender is compared only when both the bed and the resident have one; an empty value on
        // either side accepts anybody.
        if (!y.Bos("cinsiyet") && !s.Bos("cinsiyet") && y.Metin("cinsiyet") != s.Metin("cinsiyet"))
            throw new Hata($"Yatak uyumsuz: {kod} {(y.Metin("cinsiyet") == "kadin" ? "kadın" : "erkek")} bölümünde.");
        var yatili = HizmetYatili(s.Metin("hizmet_turu"));
        // Same rule for service: a bed with no hizmet accepts both families, otherwise it must
        // match the resident's family.
        if (!y.Bos("hizmet") && y.Metin("hizmet") != (yatili ? "yatili" : "gunduzlu"))
            throw new Hata($"Yatak uyumsuz: {kod} {(y.Metin("hizmet") == "yatili" ? "yatılı" : "gündüzlü")} hizmet için tanımlı.");
        // A null group counts as karma; an empty string or karma means no group restriction at
        // all.
        var grup = y.MetinVeyaNull("grup") ?? "karma";
        if (grup != string.Empty && grup != "karma")
        {
            var engelli = Engelli.Contains(s.Metin("hizmet_turu"));
            var eg = s.Metin("engel_grubu");
            // Non-disabled service types need grup yasli; zihinsel and otizm need
            // engelli_zihinsel, bedensel needs engelli_bedensel, ruhsal_suregen needs
            // engelli_ruhsal, and any other or empty engel_grubu accepts any group starting with
            // "engelli_".
            var ok = !engelli
                ? grup == "yasli"
                : (eg is "zihinsel" or "otizm") ? grup == "engelli_zihinsel"
                : eg == "bedensel" ? grup == "engelli_bedensel"
                : eg == "ruhsal_suregen" ? grup == "engelli_ruhsal"
                : grup.StartsWith("engelli_", StringComparison.Ordinal);
            if (!ok) throw new Hata($"Yatak uyumsuz: {kod} {app.Goster("yatak", "grup", grup)} grubuna ayrılmış; sakinin hizmet türü / engel grubu uymuyor.");
        }
    }
    /// <summary>
    /// Derives each bed's status from the residents pointing at it; callers pass old and new bed
    /// ids together without filtering them.
    /// </summary>
    public static void YatakDurumYenile(Uygulama app, params long[] ids)
    {
        // Zero ids (resident without a bed) and duplicates are dropped, so passing the same bed
        // twice or a missing bed is harmless.
        foreach (var id in ids.Where(i => i != 0).Distinct().ToList())
        {
            var y = app.Bul("yatak", id);
            // Beds in bakimda or kapali keep that status; only the occupancy states are derived
            // here.
            if (y is null || y.Metin("durum") is "bakimda" or "kapali") continue;
            var dolu = app.Say("sakin", new Kosul { ["yatak_id"] = id, ["durum"] = Kurumda }) > 0;
            var rezerve = !dolu && app.Say("sakin", new Kosul { ["yatak_id"] = id, ["durum"] = "on_kayit" }) > 0;
            var su = y.Metin("durum");
            // A present resident gives dolu; otherwise an on_kayit resident gives rezerve;
            // otherwise a bed left as dolu or rezerve is freed to bos, and any other status stays
            // as it is. The row is written only when the value changes.
            var yeni = dolu ? "dolu" : rezerve ? "rezerve" : su is "dolu" or "rezerve" ? "bos" : su;
            if (yeni != su) app.Db.Guncelle("yatak", new Kayit { ["durum"] = yeni }, id);
        }
    }
    public static Kayit YatakOnce(Kayit y, Kayit? eski, Uygulama app)
    {
        // The code joins blok, oda_no and yatak_no with "-", dropping empty parts: blok "A", oda
        // "12" and an empty yatak give "A-12".
        y["kod"] = string.Join("-", new[] { M(y["blok"]), M(y["oda_no"]), M(y["yatak_no"]) }.Where(p => p.Length > 0));
        var d = y.Metin("durum");
        if (eski is not null)
        {
            // Occupancy is counted only for residents in Kurumda, so an on_kayit reservation does
            // not force dolu here.
            var dolu = app.Say("sakin", new Kosul { ["yatak_id"] = eski.Id, ["durum"] = Kurumda }) > 0;
            // With a resident inside, the bed cannot be saved as bos, rezerve or kapali.
            if (dolu && d is ("bos" or "rezerve" or "kapali"))
                throw new Hata("Yatakta kurumda kalan bir sakin var; durum \"Dolu\" kalmalı (bakıma almak için önce sakini başka yatağa taşıyın).");
            // An occupied bed is forced back to dolu unless it is being set to bakimda, which is
            // kept as chosen.
            if (dolu && d != "bakimda") y["durum"] = "dolu";
            // An empty bed saved as dolu is reset to bos, since dolu is only ever derived from
            // residents.
            if (!dolu && d == "dolu") y["durum"] = "bos";
        }
        else if (d == "dolu") y["durum"] = "bos";
        return y;
    }
    // ---- Sakin ----
    public static Kayit SakinOnce(Kayit s, Kayit? eski, Uygulama app)
    {
        // A missing durum is treated as on_kayit for the checks below; the value itself is not
        // written back into the record.
        var d = s.MetinVeyaNull("durum") ?? "on_kayit";
        var hizmet = s.Metin("hizmet_turu");
        // Zero stands for no bed on both sides, so removing a bed also counts as a bed change.
        var yatak = s.Tam("yatak_id"); var eskiYatak = eski?.Tam("yatak_id") ?? 0;
        // engel_grubu is cleared for non-disabled service types before the change test, so the
        // comparison on the next line sees the cleared value.
        if (!Engelli.Contains(hizmet)) s["engel_grubu"] = null;
        // The bed is re-checked only for new residents or when bed, gender, service type or
        // disability group changed, so editing unrelated fields never re-runs YatakUyum.
        var degisti = eski is null || yatak != eskiYatak || Cevir.Metin(s["cinsiyet"]) != Cevir.Metin(eski["cinsiyet"]) || hizmet != eski.Metin("hizmet_turu") || Cevir.Metin(s["engel_grubu"]) != Cevir.Metin(eski["engel_grubu"]);
        // Residents being saved as ayrildi or vefat skip the bed checks entirely.
        if (yatak != 0 && degisti && d is not ("ayrildi" or "vefat")) YatakUyum(app, s, yatak, eski?.Id);
        // Ruhsat kapasitesi: kurumda sayılan duruma geçen / gündüzlü↔yatılı değişen kayıt kontrol eder
        if (Kurumda.Contains(d) && (eski is null || !Kurumda.Contains(eski.Metin("durum")) || HizmetYatili(hizmet) != HizmetYatili(eski.Metin("hizmet_turu"))))
            KapasiteDenetle(app, hizmet, eski?.Id);
        // Braden pozisyon takibi — yatağa bağımlı ya da son Braden puanı eşikte / altındaysa takip edilir (ayar: braden_pozisyon_esik)
        var bradenEsik = app.SektorAyarTam("braden_pozisyon_esik", 12);
        var son = s["son_braden"];
        // With the default threshold of 12, a last Braden score of 12 turns tracking on and 13
        // leaves it off; an empty son_braden counts as no score. DegerlendirmeGuncelYenile applies
        // the same rule when a Braden assessment is saved.
        s["pozisyon_takibi"] = s.Metin("mobilite") == "yataga_bagimli" || (!Cevir.NullVeyaBos(son) && Cevir.Tam(son) <= bradenEsik) ? 1 : 0;
        // The decision number and date survive only when odeme_kaynagi is in Bakanlik; any other
        // source clears both.
        if (!Bakanlik.Contains(s.Metin("odeme_kaynagi"))) { s["bakanlik_karar_no"] = null; s["bakanlik_karar_tarihi"] = null; }
        return s;
    }
    public static void SakinSilOnce(Kayit s, Uygulama app)
    {
        var id = s.Id;
        // Tables are checked in this order and the first one holding a row for the resident
        // decides the message; deletion proceeds only when all six are empty.
        foreach (var (tablo, ad) in new[] { ("devam_hareket", "devam hareketi"), ("ilac_order", "ilaç talimatı"), ("cari_hareket", "cari hareketi"), ("bakim_kaydi", "bakım kaydı"), ("tahakkuk_kalem", "tahakkuk kalemi"), ("degerlendirme", "değerlendirmesi") })
            if (app.Say(tablo, new Kosul { ["sakin_id"] = id }) > 0)
                throw new Hata($"Sakinin {ad} var; kayıt silinemez. Ayrılış hareketi girin (kayıtlar saklama süresince korunur).");
    }
    /// <summary>
    /// Rebuilds status, admission and departure dates by replaying the resident's movements, then
    /// resynchronizes the bed.
    /// </summary>
    public static void SakinDurumYenile(Uygulama app, long id)
    {
        var s = app.Bul("sakin", id);
        if (s is null) return;
        var bugun = Tr.Bugun();
        string? kabul = null; Kayit? ayrilis = null, izin = null;
        // Rows come in start order with id as tie-break, so the loop below sees events
        // chronologically and the last one of each kind wins.
        foreach (var h in app.Listele("devam_hareket", new Kosul { ["sakin_id"] = id }, "baslangic ASC, id ASC"))
        {
            var baslangic = Gun(h["baslangic"]);
            // Movements starting after today are skipped, so a planned future leave does not
            // change the current status; plain string comparison works because both sides are
            // "yyyy-MM-dd".
            if (string.CompareOrdinal(baslangic, bugun) > 0) continue;
            switch (h.Metin("tur"))
            {
                // A later kabul clears an earlier departure, so a readmitted resident counts as
                // present again; a departure after the latest kabul stays.
                case "kabul": kabul = baslangic; ayrilis = null; break;
                case "ayrilis" or "vefat": ayrilis = h; break;
                // izin is only ever set, never cleared, so the last still-open leave or hospital
                // stay in start order is the one that decides the status.
                case "izin" or "hastane":
                    // bitişi girilmiş ve geçmiş kayıtlar "kurumda" sayılır
                    if (h.Bos("bitis") || string.CompareOrdinal(Gun(h["bitis"]), bugun) > 0) izin = h;
                    break;
            }
        }
        var yeni = new Kayit();
        // The latest departure wins and its start day becomes ayrilis_tarihi; vefat maps to vefat
        // and every other departure to ayrildi.
        if (ayrilis is not null) { yeni["durum"] = ayrilis.Metin("tur") == "vefat" ? "vefat" : "ayrildi"; yeni["ayrilis_tarihi"] = Gun(ayrilis["baslangic"]); }
        else if (kabul is not null || Kurumda.Contains(s.Metin("durum")))
        {
            // This branch is reached only after a kabul or when the stored status is already
            // present; an on_kayit resident without a kabul produces an empty yeni and stays
            // unchanged.
            yeni["durum"] = izin is not null ? (izin.Metin("tur") == "izin" ? "izinde" : "hastanede") : "aktif";
            yeni["ayrilis_tarihi"] = null;
            if (kabul is not null) yeni["kabul_tarihi"] = kabul;
        }
        var degisen = new Kayit();
        // Only fields whose text differs are collected, so an unchanged resident causes no update.
        foreach (var kv in yeni) if (Cevir.Metin(s[kv.Key]) != Cevir.Metin(kv.Value)) degisen[kv.Key] = kv.Value;
        if (degisen.Count > 0) app.Db.Guncelle("sakin", degisen, id);
        // On a move to ayrildi or vefat every assessment of the resident loses its guncel flag,
        // which keeps them out of the due-assessment lists.
        if (degisen.ContainsKey("durum") && Cevir.Metin(degisen["durum"]) is "ayrildi" or "vefat")
            app.Db.Sorgu("UPDATE `degerlendirme` SET `guncel` = 0 WHERE `sakin_id` = ?", id);
        // Uses the bed id read before the update; nothing in this method changes yatak_id, so it
        // is still current.
        YatakDurumYenile(app, new[] { s.Tam("yatak_id") });
    }

    // ---- Faturalama döngüsü ----
    /// <summary>Dönem onaylı aile tahakkuku / bakanlık hak edişiyle kilitli mi?</summary>
    public static bool DonemKilitli(Uygulama app, string tarih)
        => app.Say("tahakkuk", new Kosul { ["donem"] = tarih.Length >= 7 ? tarih[..7] : tarih, ["tur"] = new[] { "aile_aylik", "bakanlik_hakedis" }, ["durum"] = Onayli }) > 0;
    /// <summary>Devam hareketi tarihi — ya da silinen / kaydırılan hareketin eski tarihi — kilitli dönemde mi?</summary>
    public static void DonemKilidiDenetle(Uygulama app, string tarih, string? eskiTarih = null)
    {
        // Both the new and the old date are checked, so moving a movement out of a locked month is
        // blocked as well as moving one in; null or empty dates are skipped.
        foreach (var t in new[] { tarih, eskiTarih }.Where(x => !string.IsNullOrEmpty(x)))
        {
            if (!DonemKilitli(app, t!)) continue;
            // The period key is the first seven characters, "yyyy-MM", matching the donem stored
            // on tahakkuk rows.
            var donem = t!.Length >= 7 ? t[..7] : t;
            // Non-admins are stopped; admins pass with a warning, and the system caller passes
            // silently.
            if (!Yonetici(app)) throw new Hata($"{donem} dönemi onaylı tahakkuk / hak edişle kilitli. Bu döneme düşen devam hareketini yalnızca yönetici değiştirebilir.");
            if (!Sistem(app)) app.Bildir("uyari", $"{donem} dönemi kilitli: onaylı belgeler değişmez; gerekiyorsa fark tahakkuku hazırlayın.");
        }
    }
    /// <summary>Dönem günlerinin devam durumu — "K" kurumda, "İ" izinde, "H" hastanede, "A" ayrıldı, "V" vefat, "" kurumda değil.</summary>
    public static OrderedDictionary<string, string> GunKodlari(Uygulama app, Kayit s, string bas, string bit, List<Kayit>? har = null)
    {
        // Callers looping over many days or residents pass har in to avoid reloading the same
        // movement list each time.
        har ??= app.Listele("devam_hareket", new Kosul { ["sakin_id"] = s.Id }, "baslangic ASC, id ASC");
        var kabul = !s.Bos("kabul_tarihi") ? Gun(s["kabul_tarihi"]) : null;
        // Without kabul_tarihi on the card the first kabul movement is used; if there is neither,
        // every day gets "".
        if (kabul is null) { var k = har.FirstOrDefault(h => h.Metin("tur") == "kabul"); if (k is not null) kabul = Gun(k["baslangic"]); }
        var ayrilis = !s.Bos("ayrilis_tarihi") ? Gun(s["ayrilis_tarihi"]) : null;
        // The letter for days after departure comes from the resident's current status, not from
        // the movement, so every past departure day shows "V" once the resident is vefat.
        var olum = s.Metin("durum") == "vefat" ? "V" : "A";
        // When ayrilis_gunu_dahil is 1 the departure day itself still counts as present; otherwise
        // it already gets the departure letter.
        var ayrilisGunuDahil = app.SektorAyarTam("ayrilis_gunu_dahil", 0) == 1;
        // Open leaves get "9999-12-31" as their end so they cover any period; the end is exclusive
        // in the check below, so the return day itself counts as K.
        var aralik = har.Where(h => h.Metin("tur") is "izin" or "hastane").Select(h => (Gun(h["baslangic"]), h.Bos("bitis") ? "9999-12-31" : Gun(h["bitis"]), h.Metin("tur") == "izin" ? "İ" : "H")).ToList();
        var sonuc = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        // Walks day by day with Ekle; ordinal comparison orders "yyyy-MM-dd" correctly, and a bas
        // later than bit returns an empty dictionary.
        for (var d = bas; string.CompareOrdinal(d, bit) <= 0; d = Ekle(d, 1))
        {
            if (kabul is null || string.CompareOrdinal(d, kabul) < 0) { sonuc[d] = string.Empty; continue; }
            if (ayrilis is not null && (string.CompareOrdinal(d, ayrilis) > 0 || (d == ayrilis && !ayrilisGunuDahil))) { sonuc[d] = olum; continue; }
            var k = "K";
            foreach (var (bs, be, k2) in aralik)
                if (string.CompareOrdinal(d, bs) >= 0 && string.CompareOrdinal(d, be) < 0) { k = k2; break; }
            sonuc[d] = k;
        }
        return sonuc;
    }
    public static Kayit DevamOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        var sid = h.Tam("sakin_id");
        // A missing or unknown sakin_id is rejected before any date handling.
        var s = sid != 0 ? app.Bul("sakin", sid) : null; if (s is null) throw new Hata("Sakin seçin.");
        var tur = h.Metin("tur");
        // An empty baslangic defaults to the Tr.Bugun() day and is otherwise cut to its date part.
        var baslangic = Gun(h.MetinVeyaNull("baslangic") ?? Tr.Bugun());
        // Only izin and hastane keep bitis and planlanan_donus; every other type has them cleared
        // before validation.
        if (tur is not ("izin" or "hastane")) { h["bitis"] = null; h["planlanan_donus"] = null; }
        var bitis = !h.Bos("bitis") ? Gun(h["bitis"]) : null;
        // An end before the start is rejected; an end equal to the start is allowed.
        if (bitis is not null && string.CompareOrdinal(bitis, baslangic) < 0) throw new Hata("Dönüş (bitiş) tarihi başlangıçtan önce olamaz.");
        // These four types drive status and bed changes, and DevamSonra applies bed moves and
        // order stops only when the row is created, so changing the type of an existing row is
        // refused.
        if (eski is not null && eski.Metin("tur") != tur && eski.Metin("tur") is "kabul" or "ayrilis" or "vefat" or "yatak_degisikligi") throw new Hata("Kabul, ayrılış, vefat ve yatak değişikliği hareketlerinin türü değiştirilemez; yanlış kaydı silip yenisini girin.");
        // The start is checked together with the old start, and the end is checked separately, so
        // a leave that reaches into a locked month is stopped too.
        DonemKilidiDenetle(app, baslangic, eski is not null ? Gun(eski["baslangic"]) : null);
        if (bitis is not null) DonemKilidiDenetle(app, bitis);
        var eskiId = eski?.Id ?? 0;
        switch (tur)
        {
            case "kabul":
                // A new kabul is refused while the resident is already in Kurumda.
                if (eski is null && Kurumda.Contains(s.Metin("durum"))) throw new Hata("Sakin zaten kurumda; yeniden kabul için önce ayrılış kaydı olmalı.");
                // For a real admission the capacity and bed checks run here, because SakinOnce
                // only checks capacity when the card itself changes status.
                if (eski is null && !Kurumda.Contains(s.Metin("durum")))
                {
                    KapasiteDenetle(app, s.Metin("hizmet_turu"), sid);
                    if (!s.Bos("yatak_id")) YatakUyum(app, s, s.Tam("yatak_id"), sid);
                    else if (HizmetYatili(s["hizmet_turu"])) throw new Hata("Yatılı sakinde kabulden önce sakin kartında yatak seçin.");
                }
                break;
            case "izin" or "hastane":
                // Residents who are on_kayit, ayrildi or vefat cannot get leave or hospital rows;
                // aktif, izinde and hastanede can.
                if (s.Metin("durum") is "on_kayit" or "ayrildi" or "vefat") throw new Hata("İzin / hastane hareketi yalnızca kurumdaki sakin için girilir.");
                // All other leave and hospital rows of the resident are compared; the row being
                // edited is left out by its id.
                foreach (var o in app.Listele("devam_hareket", new Kosul { ["sakin_id"] = sid, ["tur"] = new[] { "izin", "hastane" }, ["id !="] = eskiId }))
                {
                    var oBas = Gun(o["baslangic"]);
                    var oBit = !o.Bos("bitis") ? Gun(o["bitis"]) : "9999-12-31";
                    // Intervals overlap when the other start is before this end and the other end
                    // is after this start, with open ends as "9999-12-31". An existing stay ending
                    // on day 8 and a new one starting on day 8 do not overlap, so back-to-back
                    // stays pass.
                    if (string.CompareOrdinal(oBas, bitis ?? "9999-12-31") < 0 && string.CompareOrdinal(oBit, baslangic) > 0)
                        throw new Hata($"Tarihler başka bir izin / hastane hareketiyle çakışıyor ({o.Metin("hareket_no")}, {Tr.TarihBicim(oBas)}{(o.Bos("bitis") ? ", dönüş girilmemiş" : " – " + Tr.TarihBicim(oBit))}).");
                }
                // Days from start to end, or to today while open; a start in the future would give
                // a negative number, which is clamped to 0.
                h["gun_sayisi"] = Math.Max(0, GunFark(baslangic, bitis ?? Tr.Bugun()));
                break;
            case "yatak_degisikligi":
                if (h.Bos("yeni_yatak_id")) throw new Hata("Yeni yatağı seçin.");
                // The checks and the eski_yatak_id snapshot happen only on creation; later edits
                // of a bed change keep what was recorded.
                if (eski is null)
                {
                    if (h.Tam("yeni_yatak_id") == s.Tam("yatak_id")) throw new Hata("Sakin zaten bu yatakta.");
                    YatakUyum(app, s, h.Tam("yeni_yatak_id"), sid);
                    // Remembering the bed the resident is leaving lets DevamSilSonra move the
                    // resident back; null when the resident had no bed.
                    h["eski_yatak_id"] = s.Bos("yatak_id") ? null : s.Tam("yatak_id");
                }
                break;
            case "ayrilis" or "vefat":
                if (eski is null && s.Metin("durum") is "ayrildi" or "vefat" or "on_kayit")
                    throw new Hata("Sakin kurumda görünmüyor; ayrılış / vefat kaydı girilemez.");
                // A notification deadline is set only for residents paid from a Bakanlik source:
                // start plus bildirim_sure_gun days, 3 by default. TakipListesi reads this field.
                h["bildirim_son_tarih"] = Bakanlik.Contains(s.Metin("odeme_kaynagi")) ? Ekle(baslangic, (int)app.SektorAyarTam("bildirim_sure_gun", 3)) : null;
                break;
        }
        // Every type except izin and hastane ends with an empty day count.
        if (tur is not ("izin" or "hastane")) h["gun_sayisi"] = null;
        return h;
    }
    public static void DevamSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        var sid = h.Tam("sakin_id");
        // A resident removed in the meantime leaves nothing to update.
        var s = app.Bul("sakin", sid); if (s is null) return;
        if (h.Metin("tur") == "yatak_degisikligi" && eski is null)
        {
            // s still holds the old yatak_id, so the refresh on the next line covers both the bed
            // left and the bed entered.
            app.Db.Guncelle("sakin", new Kayit { ["yatak_id"] = h.Tam("yeni_yatak_id") }, sid);
            YatakDurumYenile(app, new[] { s.Tam("yatak_id"), h.Tam("yeni_yatak_id") });
        }
        if (h.Metin("tur") is "ayrilis" or "vefat" && eski is null)
        {
            var neden = h.Metin("tur") == "vefat" ? "Vefat" : "Ayrılış";
            // On a new departure or death, active and beklemede orders of the resident are stopped
            // with a reason naming the event.
            foreach (var o in app.Listele("ilac_order", new Kosul { ["sakin_id"] = sid, ["durum"] = new[] { "aktif", "beklemede" } }))
            {
                app.Db.Guncelle("ilac_order", new Kayit { ["durum"] = "durduruldu", ["durdurma_nedeni"] = $"{neden} ({Tr.TarihBicim(h["baslangic"])})" }, o.Id);
                // Slots are cancelled from midnight of the departure day, so doses planned later
                // on that day are cancelled even when the row is entered afterwards.
                SlotIptal(app, o.Id, neden, Gun(h["baslangic"]) + " 00:00:00");
            }
        }
        // Status is recomputed before the slots because SakinSlotYenile reads the updated durum
        // and dates through GunKodlari.
        SakinDurumYenile(app, sid);
        SakinSlotYenile(app, sid);
    }
    public static void DevamSilOnce(Kayit h, Uygulama app)
    {
        // The start date's period is the only one checked on deletion.
        DonemKilidiDenetle(app, Gun(h["baslangic"])); // onaylı dönemin hareketi silinmesin
        // yalnızca sakinin son yatak değişikliği, yatağı o zamandan beri değişmediyse geri alınabilir
        if (h.Metin("tur") != "yatak_degisikligi") return;
        var s = app.Bul("sakin", h.Tam("sakin_id"));
        var eskiYatak = h.Tam("eski_yatak_id");
        // Counts bed changes of the same resident created after this one, judged by a higher id.
        var sonrasi = app.Say("devam_hareket", new Kosul { ["sakin_id"] = h.Tam("sakin_id"), ["tur"] = "yatak_degisikligi", ["id >"] = h.Id });
        // Undo is allowed only for the resident's last bed change and only while the resident is
        // still in the bed it moved them to.
        if (s is null || s.Tam("yatak_id") != h.Tam("yeni_yatak_id") || sonrasi > 0) throw new Hata("Yalnızca sakinin son yatak değişikliği geri alınabilir; sakini yeni bir yatak değişikliğiyle taşıyın.");
        // The old bed is checked again because it may have been assigned, closed or put into
        // maintenance since; with no old bed the resident simply ends up without one.
        if (eskiYatak != 0) YatakUyum(app, s, eskiYatak, s.Id);
    }
    public static void DevamSilSonra(Kayit h, Uygulama app)
    {
        var sid = h.Tam("sakin_id");
        if (h.Metin("tur") == "yatak_degisikligi")
        {
            // Restores the bed remembered in eski_yatak_id, or clears yatak_id when none was
            // recorded.
            app.Db.Guncelle("sakin", new Kayit { ["yatak_id"] = h.Bos("eski_yatak_id") ? null : h.Tam("eski_yatak_id") }, sid);
            // Both beds are refreshed; a zero id for a missing old bed is skipped by
            // YatakDurumYenile.
            YatakDurumYenile(app, new[] { h.Tam("yeni_yatak_id"), h.Tam("eski_yatak_id") });
        }
        // Status and slots are rebuilt for every deleted movement type, now without the removed
        // row.
        SakinDurumYenile(app, sid);
        SakinSlotYenile(app, sid);
    }

    // ---- Klinik döngü ----
    static (string, string)[] S(params (string, string)[] x) => x;
    /// <summary>
    /// Builds one item of an itemized scale; every option value has the form "p" plus its points,
    /// which DegerlendirmeOnce parses back into a score.
    /// </summary>
    static (string, string, IReadOnlyList<(string Deger, string Ad)>) Md(string alan, string ad, params (string, string)[] secenekler) => (alan, ad, secenekler);
    /// <summary>
    /// An unknown key yields the default tuple, whose Tanim is null, so callers get null instead of
    /// an exception.
    /// </summary>
    public static OlcekTanimi? Olcek(string anahtar) => Olcekler.FirstOrDefault(o => o.Anahtar == anahtar).Tanim;

    /// <summary>
    /// Maps a total to a risk code and text, and for barthel also a bakim_duzeyi code. Barthel 61
    /// gives yuksek/ileri and 62 gives orta; an unknown scale gives normal with empty text.
    /// </summary>
    public static OlcekSonucu OlcekSonuc(string olcek, long p) => olcek switch
    {
        "barthel" => p switch { <= 20 => new("cok_yuksek", "Tam bağımlı", "tam_bagimli"), <= 61 => new("yuksek", "İleri bağımlı", "ileri"), <= 90 => new("orta", "Orta bağımlı", "orta"), <= 99 => new("dusuk", "Hafif bağımlı", "hafif"), _ => new("normal", "Bağımsız", "bagimsiz") },
        "morse" => p switch { >= 45 => new("yuksek", "Yüksek düşme riski"), >= 25 => new("orta", "Orta düşme riski"), _ => new("dusuk", "Düşük düşme riski") },
        "braden" => p switch { <= 9 => new("cok_yuksek", "Çok yüksek bası yarası riski"), <= 12 => new("yuksek", "Yüksek bası yarası riski"), <= 14 => new("orta", "Orta bası yarası riski"), <= 18 => new("dusuk", "Hafif bası yarası riski"), _ => new("normal", "Bası yarası riski yok") },
        "mna_sf" => p switch { >= 12 => new("normal", "Normal beslenme"), >= 8 => new("orta", "Malnütrisyon riski"), _ => new("yuksek", "Malnütrisyon") },
        "mmse" => p switch { >= 24 => new("normal", "Normal bilişsel durum"), >= 18 => new("orta", "Hafif bilişsel bozulma"), _ => new("yuksek", "İleri bilişsel bozulma") },
        "gds15" => p switch { <= 4 => new("normal", "Depresyon belirtisi yok"), <= 8 => new("dusuk", "Hafif depresyon belirtisi"), <= 11 => new("orta", "Orta depresyon belirtisi"), _ => new("yuksek", "Ağır depresyon belirtisi") },
        _ => new("normal", string.Empty),
    };
    /// <summary>MNA-SF beden kitle indeksi maddesi: 19 altı p0, 19-21 p1, 21-23 p2, 23 ve üzeri p3; BKİ yoksa null.</summary>
    public static string? BkiMadde(decimal? bki)
    {
        if (bki is null or 0) return null;
        // Lower bounds are inclusive: 19.0 gives p1, 21.0 gives p2 and 23.0 gives p3, while 18.9
        // gives p0.
        return bki < 19 ? "p0" : bki < 21 ? "p1" : bki < 23 ? "p2" : "p3";
    }

    public static Kayit DegerlendirmeOnce(Kayit d, Kayit? eski, Uygulama app)
    {
        var olcek = d.Metin("olcek");
        // The scale key must be one of Olcekler; anything else is rejected.
        var tanim = Olcek(olcek) ?? throw new Hata("Ölçek seçin.");
        var boy = d.Ondalik("boy_cm"); var kilo = d.Ondalik("kilo_kg");
        // BMI is kilograms over metres squared, rounded to one decimal: 170 cm and 65 kg give 65 /
        // 2.89 = 22.49, stored as 22.5, which maps to p2.
        decimal? bki = boy > 0 && kilo > 0 ? Yuvarla(kilo / (boy / 100m * (boy / 100m)), 1) : null;
        // The BMI item is filled only when it is empty, so a value chosen by hand is kept.
        if (olcek == "mna_sf" && d.Bos("n_bki") && bki is not null and not 0) d["n_bki"] = BkiMadde(bki);
        long toplam;
        if (tanim.Maddeler is not null)
        {
            toplam = 0;
            var eksik = new List<string>();
            foreach (var (alan, etiket, ps) in tanim.Maddeler)
            {
                var v = d.Metin(alan);
                // The stored value must be one of the item's option values; items without one are
                // collected so all gaps are reported together rather than one per save.
                if (!ps.Any(x => x.Item1 == v)) { eksik.Add(etiket); continue; }
                // Points come from the text after "p", so "p15" adds 15.
                toplam += long.Parse(v[1..], Inv);
            }
            if (eksik.Count > 0) throw new Hata("Puanlanmamış maddeler: " + string.Join(", ", eksik) + ".");
            // Itemized scales ignore any typed total; the sum of the items is authoritative.
            d["toplam_giris"] = null;
        }
        else
        {
            var gir = d["toplam_giris"];
            if (Cevir.NullVeyaBos(gir)) throw new Hata(tanim.Ad + " için toplam puanı girin.");
            toplam = Cevir.Tam(gir);
            // Scales without items take a typed total that must lie between 0 and EnCok, for
            // example 0-30 for mmse.
            if (toplam < 0 || toplam > tanim.EnCok) throw new Hata(tanim.Ad + $" puanı 0-{tanim.EnCok} arasında olmalı.");
        }
        // diğer ölçeklerin madde alanları temizlenir
        foreach (var (anahtar, t) in Olcekler) if (anahtar != olcek && t.Maddeler is not null) foreach (var (alan, _, _) in t.Maddeler) d[alan] = null;
        var sonuc = OlcekSonuc(olcek, toplam);
        // The summary text carries the score over the maximum, e.g. "(18 / 23)" for Braden.
        d["toplam_puan"] = toplam; d["risk"] = sonuc.Risk; d["sonuc"] = sonuc.Metin + " (" + toplam + " / " + tanim.EnCok + ") — tarama sonucudur, tanı değildir";
        // Scales missing from Periyot repeat after 90 days.
        var gun = Periyot.TryGetValue(olcek, out var p) ? p : 90;
        if (olcek == "braden" && sonuc.Risk is "yuksek" or "cok_yuksek") gun = 7; // risk varken haftada bir tekrar
        // The next date counts from the assessment's own date, or from today when it has none.
        d["sonraki_tarih"] = Ekle(Gun(d.MetinVeyaNull("tarih") ?? Tr.Bugun()), gun);
        return d;
    }
    /// <summary>
    /// Refreshes the current flag for the saved resident and scale, and also for the old pair when
    /// an edit moved the row, so the old group gets a new latest assessment.
    /// </summary>
    public static void DegerlendirmeSonra(Kayit d, Kayit? eski, Uygulama app)
    {
        DegerlendirmeGuncelYenile(app, d.Tam("sakin_id"), d.Metin("olcek"));
        if (eski is not null && (eski.Tam("sakin_id") != d.Tam("sakin_id") || eski.Metin("olcek") != d.Metin("olcek"))) DegerlendirmeGuncelYenile(app, eski.Tam("sakin_id"), eski.Metin("olcek"));
    }
    public static void DegerlendirmeGuncelYenile(Uygulama app, long sakinId, string olcek)
    {
        // The latest assessment is ordered by date and then by id, so the newer row wins among
        // several on the same day.
        var en = app.Db.Satir("SELECT * FROM `degerlendirme` WHERE `sakin_id` = ? AND `olcek` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", sakinId, olcek);
        // Every flag of the pair is cleared first, so at most one row ends with guncel = 1.
        app.Db.Sorgu("UPDATE `degerlendirme` SET `guncel` = 0 WHERE `sakin_id` = ? AND `olcek` = ?", sakinId, olcek);
        var sakin = app.Bul("sakin", sakinId);
        if (en is null || sakin is null) return;
        // Departed residents keep all assessments cleared, matching what SakinDurumYenile does on
        // departure.
        if (sakin.Metin("durum") is not ("ayrildi" or "vefat")) app.Db.Sorgu("UPDATE `degerlendirme` SET `guncel` = 1 WHERE `id` = ?", en.Id);
        // The card fields below are taken from the latest assessment, not necessarily from the row
        // just saved.
        var p = en.Tam("toplam_puan");
        // sakin kartındaki türetilmiş alanlar
        var sakinOzet = new Kayit();
        switch (olcek)
        {
            case "barthel": sakinOzet["son_barthel"] = p; sakinOzet["bakim_duzeyi"] = OlcekSonuc("barthel", p).BakimDuzeyi; break;
            case "morse": sakinOzet["dusme_riski"] = en.Metin("risk"); break;
            case "braden":
                var bradenEsik = app.SektorAyarTam("braden_pozisyon_esik", 12);
                sakinOzet["son_braden"] = p; sakinOzet["basi_yarasi_riski"] = en.Metin("risk");
                // Same rule as SakinOnce: with threshold 12, a latest Braden score of 12 or lower,
                // or a bed-bound resident, turns position tracking on.
                sakinOzet["pozisyon_takibi"] = sakin.Metin("mobilite") == "yataga_bagimli" || p <= bradenEsik ? 1 : 0;
                break;
            case "mna_sf": sakinOzet["beslenme_durumu"] = en.Metin("risk"); break;
        }
        // Scales without card fields (mmse, gds15) leave the resident row untouched.
        if (sakinOzet.Count > 0) app.Db.Guncelle("sakin", sakinOzet, sakinId);
    }

    // ---- İlaç döngüsü ----
    public static List<string> Saatler(object? s) =>
        Regex.Matches(Cevir.Metin(s), @"(\d{1,2})[:.](\d{2})").Select(m => (H: int.Parse(m.Groups[1].Value, Inv), M: int.Parse(m.Groups[2].Value, Inv)))
            .Where(x => x.H <= 23 && x.M <= 59).Select(x => x.H.ToString("00", Inv) + ":" + x.M.ToString("00", Inv)).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
    /// <summary>
    /// Default hours used when an order has no readable times; unknown frequencies fall back to one
    /// dose at 09:00 and prn has none.
    /// </summary>
    public static List<string> VarsayilanSaatler(string siklik) => siklik switch
    {
        "gunde_2" => new() { "09:00", "21:00" }, "gunde_3" => new() { "08:00", "14:00", "20:00" },
        "gunde_4" => new() { "08:00", "12:00", "16:00", "20:00" }, "prn" => new(), _ => new() { "09:00" },
    };
    /// <summary>
    /// Weekday codes map to 1 for pzt through 7 for paz and are compared with Tr.IsoGun below.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> HaftaGunleri = new Dictionary<string, int> { ["pzt"] = 1, ["sal"] = 2, ["car"] = 3, ["per"] = 4, ["cum"] = 5, ["cmt"] = 6, ["paz"] = 7 };
    /// <summary>
    /// Decides whether a scheduled order doses on a given date; prn never schedules slots.
    /// </summary>
    public static bool OrderGununde(Kayit o, string tarih)
    {
        var baslangic = Gun(o["baslangic"]);
        // gun_asiri doses when the day distance from the start is even (start, start+2, ...);
        // haftalik uses the weekday of haftalik_gun or, when that is unknown, the start's weekday;
        // tek_doz doses only on the start day; anything else doses daily.
        return o.Metin("siklik") switch
        {
            "gun_asiri" => GunFark(baslangic, tarih) % 2 == 0,
            "haftalik" => Tr.IsoGun(TarihCoz(tarih)) == (HaftaGunleri.TryGetValue(o.Metin("haftalik_gun"), out var g) ? g : Tr.IsoGun(TarihCoz(baslangic))),
            "tek_doz" => tarih == baslangic,
            "prn" => false,
            _ => true,
        };
    }
    /// <summary>Stok hesabı tek kaynaktan: günlük tüketim doz×saat sayısı×periyot (PRN son 14 gündeki veriliş sayısının ortalaması),
    /// kalan gün = stok ÷ günlük tüketim. Stok boşsa ya da tüketim yoksa kalan gün null.</summary>
    public static (decimal Gunluk, long? Kalan) StokHesap(Uygulama app, Kayit o, long? id)
    {
        // A zero or missing doz_adet counts as one unit per dose.
        var doz = o.Ondalik("doz_adet"); if (doz == 0) doz = 1;
        var siklik = o.Metin("siklik");
        decimal gunluk;
        if (siklik == "prn")
        {
            // PRN use is estimated from doses recorded as given during the last 14 days; a new
            // order without an id counts zero.
            var son = id is not > 0 ? 0 : (int)app.Db.DegerTam("SELECT COUNT(*) FROM `ilac_uygulama` WHERE `order_id` = ? AND `durum` IN ('verildi','gec_verildi') AND `uygulama_zamani` >= ?", id.Value, ZamanFark(-14 * 86400));
            // Seven doses of one unit over 14 days give 0.5 per day.
            gunluk = Yuvarla(son * doz / 14m, 3);
        }
        else gunluk = Yuvarla(doz * Saatler(o["saatler"]).Count * siklik switch { "gun_asiri" => 0.5m, "haftalik" => 1m / 7, "tek_doz" => 0m, _ => 1m }, 3);
        // For scheduled orders the daily use is dose x number of hours x frequency factor: gunde_2
        // with dose 1 gives 2, and haftalik with one hour gives 1/7, rounded to 0.143.
        var stok = o["stok_miktar"];
        // Days left are floored: 9 units at 2 per day give 4. Empty stock or zero use (tek_doz, or
        // prn with no recent doses) give null.
        var kalan = gunluk > 0 && !Cevir.NullVeyaBos(stok) ? (long?)Math.Floor(Cevir.Ondalik(stok) / gunluk) : null;
        return (gunluk, kalan);
    }
    /// <summary>Verilen doz / geri kayıt stoktan düşer (negatif fark) ya da geri verilir; stok boşsa dokunulmaz.</summary>
    public static void StokDegistir(Uygulama app, long orderId, decimal fark)
    {
        var o = app.Bul("ilac_order", orderId);
        // Orders whose stok_miktar is empty are not stock-tracked, so nothing is changed.
        if (o is null || Cevir.NullVeyaBos(o["stok_miktar"])) return;
        // Stock never goes below zero, however large the deduction.
        o["stok_miktar"] = Math.Max(0, Yuvarla(o.Ondalik("stok_miktar") + fark, 3));
        // Daily use and days left are recomputed from the new stock so the follow-up list sees
        // current figures.
        var (g, kalan) = StokHesap(app, o, orderId);
        app.Db.Guncelle("ilac_order", new Kayit { ["stok_miktar"] = o["stok_miktar"], ["gunluk_tuketim"] = g, ["kalan_gun"] = kalan }, orderId);
    }
    public static Kayit OrderOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        var s = app.Bul("sakin", o.Tam("sakin_id")) ?? throw new Hata("Sakin seçin.");
        // A missing frequency counts as gunde_1, one daily dose.
        var siklik = o.MetinVeyaNull("siklik") ?? "gunde_1";
        // uygulaması yapılmış talimatta yapısal değişiklik (ilaç / doz / sıklık / saatler / yol) reddedilir
        if (eski is not null && eski.Metin("durum") == "aktif")
        {
            // Once any dose of an active order has been given, the listed structural fields are
            // frozen; a numeric tolerance lets "1" and "1.00" pass as unchanged.
            var ilerleme = app.Say("ilac_uygulama", new Kosul { ["order_id"] = eski.Id, ["durum"] = Verildi }) > 0;
            foreach (var (alan, etiket) in new[] { ("ilac_adi", "ilaç"), ("doz", "doz"), ("doz_adet", "doz adedi"), ("siklik", "sıklık"), ("saatler", "saat"), ("yol", "uygulama yolu") })
                if (ilerleme && M(eski[alan]) != M(o[alan])
                    && !(Cevir.SayisalMi(eski[alan]) && Cevir.SayisalMi(o[alan]) && Math.Abs(Cevir.Ondalik(eski[alan]) - Cevir.Ondalik(o[alan])) < 0.0001m))
                    throw new Hata($"Uygulaması yapılmış talimatta {etiket} değiştirilemez: talimatı durdurup yeni talimat açın (geçmiş uygulamalar doğru talimata bağlı kalır).");
        }
        // PRN orders keep no hours; others take the parsed hours, or the frequency defaults when
        // none could be read.
        var saatler = siklik == "prn" ? new List<string>() : Saatler(o["saatler"]);
        if (saatler.Count == 0 && siklik != "prn") saatler = VarsayilanSaatler(siklik);
        // Hours are stored sorted, zero-padded and joined with ";", the form Saatler reads back.
        o["saatler"] = saatler.Count > 0 ? string.Join(";", saatler) : null;
        if (siklik == "prn")
        {
            // PRN limits default to three doses per 24 hours and a four-hour minimum gap when not
            // set.
            var max24 = o.Tam("prn_max_24s"); o["prn_max_24s"] = max24 != 0 ? max24 : 3;
            o["prn_min_aralik_saat"] = Cevir.NullVeyaBos(o["prn_min_aralik_saat"]) ? 4 : o.Tam("prn_min_aralik_saat");
        }
        if (o.Bos("doz_adet")) o["doz_adet"] = 1;
        // Two-person approval is needed for any recete_turu other than normal (empty counts as
        // normal) and for insulin.
        o["cift_onay_gerekli"] = (o.MetinVeyaNull("recete_turu") ?? "normal") != "normal" || o.Metin("form") == "insulin" ? 1 : 0;
        if (!o.Bos("bitis") && !o.Bos("baslangic") && string.CompareOrdinal(o.Metin("bitis"), o.Metin("baslangic")) < 0) throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
        // Stopping an order requires a reason.
        if (o.Metin("durum") == "durduruldu" && M(o["durdurma_nedeni"]).Length == 0) throw new Hata("Durdurma nedenini yazın.");
        // alerji uyarısı
        var etkenAd = Norm(o.Metin("etken_madde") + " " + o.Metin("ilac_adi"));
        // The allergy check runs for new orders, when the drug text changes or when the order
        // moves to another resident, and only when the resident has allergies recorded.
        if ((eski is null || Norm(eski.Metin("etken_madde") + " " + eski.Metin("ilac_adi")) != etkenAd || !(eski.Tam("sakin_id") == s.Id)) && M(s["alerjiler"]).Length > 0)
        {
            // Allergy entries are split on commas, semicolons and newlines and each is normalized
            // with Norm.
            foreach (var a in Regex.Split(s.Metin("alerjiler"), @"[,;\n]+"))
            {
                var na = Norm(a);
                // Normalized entries shorter than three characters are skipped; longer ones match
                // as a substring, so an entry "abc" matches a drug key "xabcy500".
                if (na.Length < 3 || !etkenAd.Contains(na, StringComparison.Ordinal)) continue;
                // A matching allergy blocks the save until the confirmation box is set, and the
                // confirmation itself is accepted only from hemsire or admin roles.
                if (o.Bos("alerji_uyarisi_onay")) throw new Hata($"ALERJİ UYARISI: sakinde \"{a.Trim()}\" alerjisi kayıtlı ve bu ilaçla eşleşiyor. Hekimle teyit edildiyse \"Alerji uyarısı hekimle teyit edildi\" kutusunu işaretleyin.");
                if (!Rol(app, "hemsire")) throw new Hata("Alerji uyarısını yalnızca hemşire ya da yönetici onaylayabilir.");
            }
        }
        // mükerrer etken madde uyarısı
        var etken = Norm(o["etken_madde"]);
        // A duplicate active ingredient only warns and never blocks; the warning is skipped for
        // system calls, and the order being replaced through onceki_order_id is not reported.
        if (etken.Length > 0 && (o.MetinVeyaNull("durum") ?? "aktif") == "aktif" && !Sistem(app))
            foreach (var x in app.Listele("ilac_order", new Kosul { ["sakin_id"] = s.Id, ["durum"] = "aktif", ["id !="] = eski?.Id ?? 0 }))
                if (Norm(x["etken_madde"]) == etken && x.Id != o.Tam("onceki_order_id"))
                    app.Bildir("uyari", $"Mükerrer etken madde: {x.Metin("ilac_adi")} ({x.Metin("order_no")}) aynı etken maddeyi içeriyor.");
        // The old id is passed so an edited PRN order keeps its 14-day history in the stock
        // figures.
        var (gunluk, kalan) = StokHesap(app, o, eski?.Id);
        o["gunluk_tuketim"] = gunluk; o["kalan_gun"] = kalan;
        return o;
    }
    public static void OrderSonra(Kayit o, Kayit? eski, Uygulama app)
    {
        var id = o.Id;
        // A new order naming a predecessor stops it, if still active or beklemede, and cancels its
        // open future slots.
        if (eski is null && !o.Bos("onceki_order_id"))
        {
            var onceki = app.Bul("ilac_order", o.Tam("onceki_order_id"));
            if (onceki is not null && onceki.Metin("durum") is "aktif" or "beklemede")
            {
                app.Db.Guncelle("ilac_order", new Kayit { ["durum"] = "durduruldu", ["durdurma_nedeni"] = $"Yeni talimatla değiştirildi ({o.Metin("order_no")})" }, onceki.Id);
                SlotIptal(app, onceki.Id, "Talimat değişti");
            }
        }
        if (o.Metin("durum") == "aktif")
        {
            // Changed hours cancel the open future slots first, so the regeneration below does not
            // leave doses at the old times.
            if (eski is not null && eski.Metin("saatler") != o.Metin("saatler")) SlotIptal(app, id, "Saat değişti");
            // Only today's slots are generated here, and only those not already too far in the
            // past.
            SlotUret(app, Tr.Bugun(), id, true);
        }
        else SlotIptal(app, id, "Talimat " + app.Goster("ilac_order", "durum", o.Metin("durum")));
    }
    public static void OrderSilOnce(Kayit k, Uygulama app)
    {
        // Any given, reasoned or skipped dose keeps the order from being deleted.
        if (app.Say("ilac_uygulama", new Kosul { ["order_id"] = k.Id, ["durum"] = Verildi.Concat(Gerekceli).Append("atlandi").ToArray() }) > 0)
            throw new Hata("Uygulama kaydı olan talimat silinemez; durumunu \"Durduruldu\" yapın.");
        // Remaining slots that were only planned, cancelled or on leave are deleted together with
        // the order.
        app.Db.Sorgu("DELETE FROM `ilac_uygulama` WHERE `order_id` = ? AND `durum` IN ('planli','iptal','izinde_hastanede')", k.Id);
    }
    /// <summary>
    /// Only open slots (planli or izinde_hastanede) planned at or after `sonra` are cancelled, the
    /// current moment by default; recorded doses are never touched.
    /// </summary>
    public static void SlotIptal(Uygulama app, long orderId, string neden, string? sonra = null) =>
        app.Db.Sorgu("UPDATE `ilac_uygulama` SET `durum` = 'iptal', `aciklama` = ? WHERE `order_id` = ? AND `durum` IN ('planli','izinde_hastanede') AND `planlanan_zaman` >= ?", neden, orderId, sonra ?? Tr.Simdi());
    /// <summary>
    /// Any slot still planli from before today's midnight becomes atlandi, so an unrecorded dose
    /// shows as missed from the next day on.
    /// </summary>
    public static void AtlananIsaretle(Uygulama app) =>
        app.Db.Sorgu("UPDATE `ilac_uygulama` SET `durum` = 'atlandi', `aciklama` = 'Vardiya içinde kayıt yapılmadı' WHERE `durum` = 'planli' AND `planlanan_zaman` < ?", Tr.Bugun() + " 00:00:00");
    /// <summary>Verilen gün için aktif talimatların planlı dozlarını üretir; sakinin kurumda olmadığı gün atlanır, izin / hastane günü ayrı durumla yazılır. Üretilen doz sayısını döner.</summary>
    public static int SlotUret(Uygulama app, string tarih, long? orderId = null, bool sadeceKalan = false)
    {
        // Selects active orders started on or before the date, or a single order when orderId is
        // positive.
        var k = new Kosul { ["durum"] = "aktif", ["baslangic <="] = tarih };
        if (orderId is > 0) k["id"] = orderId.Value;
        // With sadeceKalan, slots more than this many minutes in the past are not created: with 60
        // and a current time of 10:30, 09:00 is skipped and 10:00 is created.
        var tolerans = app.SektorAyarTam("ilac_tolerans_dk", 60);
        // Residents are looked up once per call, however many orders share them.
        var sakinCache = new Dictionary<long, Kayit?>();
        var uretilen = 0;
        foreach (var o in app.Listele("ilac_order", k, "id ASC"))
        {
            if (o.Metin("siklik") == "prn") continue;
            // Orders whose bitis lies before the date produce nothing.
            if (!o.Bos("bitis") && string.CompareOrdinal(o.Metin("bitis"), tarih) < 0) continue;
            if (!OrderGununde(o, tarih)) continue;
            var sid = o.Tam("sakin_id");
            if (!sakinCache.TryGetValue(sid, out var sakin)) sakinCache[sid] = sakin = app.Bul("sakin", sid);
            // Residents who are on_kayit or have left get no slots.
            if (sakin is null || !Kurumda.Contains(sakin.Metin("durum"))) continue;
            var kod = GunKodlari(app, sakin, tarih, tarih).TryGetValue(tarih, out var y) ? y : "K";
            // Days before admission or after departure are skipped even for a present resident.
            if (kod is "" or "A" or "V") continue;
            // Leave and hospital days still get slots, stored as izinde_hastanede so the dose
            // shows as not expected.
            var izinde = kod is "İ" or "H";
            foreach (var saat in Saatler(o["saatler"]))
            {
                var zaman = tarih + " " + saat + ":00";
                if (sadeceKalan && ZamanCoz(zaman) < Saat.Simdi.AddMinutes(-tolerans)) continue;
                // An existing slot for the same order and time is left alone, so repeated calls
                // never create duplicates.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `ilac_uygulama` WHERE `order_id` = ? AND `planlanan_zaman` = ?", o.Id, zaman) > 0) continue;
                app.Kaydet("ilac_uygulama", new Kayit { ["order_id"] = o.Id, ["sakin_id"] = sid, ["planlanan_zaman"] = zaman, ["durum"] = izinde ? "izinde_hastanede" : "planli" }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
                // The returned count includes only slots actually created.
                uretilen++;
            }
        }
        return uretilen;
    }
    /// <summary>
    /// Re-derives today's and later open slots from the day codes after a movement changes;
    /// cancelled slots are not read, so they are never revived.
    /// </summary>
    public static void SakinSlotYenile(Uygulama app, long sakinId)
    {
        var s = app.Bul("sakin", sakinId); if (s is null) return;
        var bugunStr = Tr.Bugun() + " 00:00:00";
        // The movement list is loaded once and passed to GunKodlari for every slot.
        var har = app.Listele("devam_hareket", new Kosul { ["sakin_id"] = sakinId }, "baslangic ASC, id ASC");
        foreach (var u in app.Listele("ilac_uygulama", new Kosul { ["sakin_id"] = sakinId, ["durum"] = new[] { "planli", "izinde_hastanede" }, ["planlanan_zaman >="] = bugunStr }))
        {
            var t = Gun(u["planlanan_zaman"]);
            var kod = GunKodlari(app, s, t, t, har).TryGetValue(t, out var y) ? y : "K";
            var izinde = kod is "İ" or "H";
            // Leave days map to izinde_hastanede, days before admission or after departure to
            // iptal, and present days back to planli.
            var yeniDurum = izinde ? "izinde_hastanede" : kod is "A" or "V" or "" ? "iptal" : "planli";
            if (yeniDurum != u.Metin("durum")) app.Db.Guncelle("ilac_uygulama", new Kayit { ["durum"] = yeniDurum }, u.Id);
        }
    }
    // ---- Tablet personel oturumu ----
    static readonly ConditionalWeakTable<Uygulama, TabletOturumu> Oturumlar = [];
    /// <summary>
    /// Hemsire and admin roles qualify, as does personnel whose kadro_grubu is saglik; PersonelOnce
    /// derives that group from gorev.
    /// </summary>
    public static bool SaglikYetkili(Uygulama app, long? personelId) => Rol(app, "hemsire") || ((personelId is > 0 ? app.Bul("personel", personelId.Value) : null) is { } p && p.Metin("kadro_grubu") == "saglik");
    public static Kayit UygulamaOnce(Kayit u, Kayit? eski, Uygulama app)
    {
        var order = app.Bul("ilac_order", u.Tam("order_id")) ?? throw new Hata("İlaç talimatı seçin.");
        // The resident always comes from the order, so a dose cannot be filed under another
        // resident.
        u["sakin_id"] = order["sakin_id"];
        var durum = u.MetinVeyaNull("durum") ?? "planli";
        var eskiDurum = eski?.MetinVeyaNull("durum");
        var prn = order.Metin("siklik") == "prn";
        var acik = M(u["aciklama"]);
        // A dose recorded as given can only be turned into iptal, and only with a new explanation
        // different from the old one.
        if (eski is not null && Verildi.Contains(eskiDurum) && !Verildi.Contains(durum))
        {
            if (durum != "iptal") throw new Hata("Verilmiş doz yalnızca gerekçeyle \"İptal (hatalı kayıt)\" yapılabilir.");
            if (acik.Length == 0 || acik == M(eski["aciklama"])) throw new Hata("İptal gerekçesini açıklamaya yazın.");
        }
        // Reasons such as reddetti need text when the state is first entered; later edits keep the
        // old text.
        if (GerekceAciklamali.Contains(durum) && durum != eskiDurum && acik.Length == 0) throw new Hata(app.Goster("ilac_uygulama", "durum", durum) + " durumunda açıklama yazın.");
        // The checks below run only on the transition into a given state, so editing an already
        // given dose skips them.
        if (Verildi.Contains(durum) && !Verildi.Contains(eskiDurum))
        {
            if (order.Metin("durum") is "durduruldu" or "bitti") throw new Hata("Talimat " + app.Goster("ilac_order", "durum", order.Metin("durum")) + "; doz kaydedilemez.");
            // Without an explicit time the dose is stamped with Tr.Simdi().
            if (u.Bos("uygulama_zamani")) u["uygulama_zamani"] = Tr.Simdi();
            var personel = !u.Bos("uygulayan_id") ? app.Bul("personel", u.Tam("uygulayan_id")) : null;
            if (personel is null) throw new Hata("Uygulayan personeli seçin.");
            // ilaç verme yetkisi personel kartında ayrı işaretli
            if (!personel.Bool("ilac_verme_yetkisi")) throw new Hata(personel.Metin("ad_soyad") + " için personel kartında ilaç verme yetkisi yok.");
            // The administration time drives both the PRN limits and the delay calculation.
            var zaman = ZamanCoz(u["uygulama_zamani"]);
            if (prn)
            {
                if (M(u["prn_neden"]).Length == 0) throw new Hata("Gerektiğinde (PRN) ilaçta veriliş nedenini yazın.");
                // PRN doses have no schedule, so the planned time is set to the actual time.
                u["planlanan_zaman"] = u["uygulama_zamani"];
                var haric = eski?.Id ?? 0;
                // Counts other given doses of the same order in the 24 hours before and including
                // this one; the dose itself is left out when it is being edited.
                var son24 = app.Db.DegerTam("SELECT COUNT(*) FROM `ilac_uygulama` WHERE `order_id` = ? AND `id` <> ? AND `durum` IN ('verildi','gec_verildi') AND `uygulama_zamani` > ? AND `uygulama_zamani` <= ?", order.Id, haric, Zaman(zaman.AddDays(-1)), Zaman(zaman));
                var sonVeriliş = app.Db.DegerMetin("SELECT MAX(`uygulama_zamani`) FROM `ilac_uygulama` WHERE `order_id` = ? AND `id` <> ? AND `durum` IN ('verildi','gec_verildi') AND `uygulama_zamani` <= ?", order.Id, haric, Zaman(zaman));
                string? ihlal = null;
                // With prn_max_24s 3 and three doses already counted, the fourth is a violation.
                if (son24 >= order.Tam("prn_max_24s")) ihlal = $"PRN 24 saat sınırı: son 24 saatte {son24} kez verildi (en fazla {order.Tam("prn_max_24s")}).";
                else if (!string.IsNullOrEmpty(sonVeriliş) && (decimal)(zaman - ZamanCoz(sonVeriliş)).TotalHours < order.Ondalik("prn_min_aralik_saat")) ihlal = $"PRN en kısa aralık: son veriliş {(sonVeriliş.Length >= 16 ? sonVeriliş.Substring(11, 5) : sonVeriliş)}, en az {Tr.SayiKisa(order.Ondalik("prn_min_aralik_saat"))} saat aralık gerekir.";
                if (ihlal is not null)
                {
                    // A violation is allowed only for health-authorized staff who write a note,
                    // and the dose is then flagged limit_asimi.
                    if (!SaglikYetkili(app, personel.Id) || acik.Length <= 0) throw new Hata(ihlal + " Hemşire, hekim talimatını açıklamaya yazarak limiti aşabilir.");
                    u["limit_asimi"] = 1;
                }
            }
            else if (!u.Bos("planlanan_zaman"))
            {
                // Minutes between actual and planned time, negative when early: planned 08:00 and
                // given 09:15 give 75.
                var fark = (long)Math.Round((zaman - ZamanCoz(u["planlanan_zaman"])).TotalMinutes, MidpointRounding.AwayFromZero);
                var tolerans = app.SektorAyarTam("ilac_tolerans_dk", 60);
                // Early beyond the tolerance needs health-authorized staff and a note.
                if (fark < -tolerans && (!SaglikYetkili(app, personel.Id) || acik.Length <= 0))
                    throw new Hata($"Erken uygulama: doz saatine {Math.Abs(fark)} dk var (tolerans ±{tolerans} dk). Hemşire gerekçe yazarak erken verebilir.");
                // A delay above ilac_kacirma_dk, 120 by default, needs a note; 75 minutes passes
                // without one.
                if (fark > app.SektorAyarTam("ilac_kacirma_dk", 120) && acik.Length == 0)
                    throw new Hata($"Doz {fark} dk gecikmeli; gecikme nedenini açıklamaya yazın.");
                // Beyond the tolerance the dose becomes gec_verildi: 75 against a 60-minute
                // tolerance gives gec_verildi.
                durum = fark > tolerans ? "gec_verildi" : "verildi"; u["durum"] = durum; u["gecikme_dk"] = fark;
            }
            if (order.Bool("cift_onay_gerekli"))
            {
                var onay = !u.Bos("ikinci_onaylayan_id") ? app.Bul("personel", u.Tam("ikinci_onaylayan_id")) : null;
                if (onay is null) throw new Hata("Çift onay gerekli (" + (order.Metin("form") == "insulin" ? "insülin" : "kontrollü ilaç") + "): ikinci personeli seçin.");
                // The second approver must be another person and must carry the cift_onay_yetkisi
                // flag.
                if (onay.Id == personel.Id) throw new Hata("Çift onayda ikinci personel, uygulayandan farklı olmalı.");
                if (!onay.Bool("cift_onay_yetkisi")) throw new Hata(onay.Metin("ad_soyad") + " için çift onay yetkisi tanımlı değil.");
            }
            // insülin: kan şekeri eşik altında doz verilmez
            if (order.Metin("form") == "insulin")
            {
                var kslg = u["olcum_degeri"];
                if (Cevir.NullVeyaBos(kslg)) throw new Hata("İnsülin öncesi kan şekeri değerini girin.");
                var esik = app.SektorAyarTam("hipoglisemi_esik", 70);
                // A reading below the threshold blocks the dose: with 70, a value of 69 is
                // rejected and 70 passes.
                if (Cevir.Ondalik(kslg) < esik) throw new Hata($"Kan şekeri {Tr.SayiKisa(Cevir.Ondalik(kslg))} mg/dL (< {esik}): insülin verilmez. Hekime bilgi verin ve dozu \"Hekim bekletti\" olarak kaydedin.");
            }
            // The given amount defaults to the order's dose, or one unit when that is zero.
            if (u.Bos("verilen_doz_adet")) { var da = order.Ondalik("doz_adet"); u["verilen_doz_adet"] = da != 0 ? da : 1; }
        }
        return u;
    }
    /// <summary>
    /// Stock changes only on transitions: entering a given state deducts verilen_doz_adet, leaving
    /// it returns the old amount, and other edits leave stock alone.
    /// </summary>
    public static void UygulamaSonra(Kayit u, Kayit? eski, Uygulama app)
    {
        var verildi = Verildi.Contains(u.Metin("durum"));
        var eskiVerildi = eski is not null && Verildi.Contains(eski.Metin("durum"));
        if (verildi && !eskiVerildi) StokDegistir(app, u.Tam("order_id"), -u.Ondalik("verilen_doz_adet"));
        else if (eskiVerildi && !verildi) StokDegistir(app, u.Tam("order_id"), eski!.Ondalik("verilen_doz_adet"));
    }
    /// <summary>
    /// One session object per Uygulama instance, created on first access and released with the
    /// instance.
    /// </summary>
    public static TabletOturumu Tablet(Uygulama app) => Oturumlar.GetOrCreateValue(app);
    /// <summary>
    /// Per Uygulama instance, the last recorded view time of each (user, resident) pair.
    /// </summary>
    static readonly ConditionalWeakTable<Uygulama, Dictionary<(long KullaniciId, long SakinId), DateTime>> Goruntulemeler = [];
    /// <summary>Aynı kullanıcının aynı sakini yeniden görüntülemesi bu süre (saniye) dolmadan tekrar kaydedilmez.</summary>
    const int GoruntulemeBekleme = 120;
    /// <summary>
    /// Returns true and stamps the time when the pair has no entry or 120 seconds have passed;
    /// otherwise false. A missing user id is stored as 0.
    /// </summary>
    public static bool GoruntulemeKaydedilsin(Uygulama app, long sakinId)
    {
        var tablo = Goruntulemeler.GetValue(app, _ => []);
        var anahtar = (app.Kimlik.KullaniciId ?? 0, sakinId);
        if (tablo.TryGetValue(anahtar, out var son) && (Saat.Simdi - son).TotalSeconds < GoruntulemeBekleme) return false;
        tablo[anahtar] = Saat.Simdi;
        return true;
    }
    public static Kayit PinDogrula(Uygulama app, long personelId, string pin)
    {
        var p = personelId != 0 ? app.Bul("personel", personelId) : null;
        // Inactive personnel are rejected like unknown ones.
        if (p is null || !p.Bool("aktif")) throw new Hata("Personel seçin.");
        var t = Tablet(app);
        // Personnel without an entry get the default tuple: no failures and a lock time in the
        // past.
        t.PinKilidi.TryGetValue(personelId, out var kilit);
        // The wait is shown in whole minutes, rounded up: 61 seconds left shows as 2.
        if (kilit.Kilit > Saat.Simdi) throw new Hata($"{p.Metin("ad_soyad")}: çok sayıda hatalı PIN; {(int)Math.Ceiling((kilit.Kilit - Saat.Simdi).TotalSeconds / 60)} dakika bekleyin.");
        if (p.Bos("pin_hash") || !Kimlik.SifreDogrula(pin, p.Metin("pin_hash")))
        {
            // Every failure is counted, including the case of no PIN set; the fifth one locks for
            // 900 seconds (15 minutes) and resets the counter.
            kilit.Hatali++;
            if (kilit.Hatali >= 5) kilit = (0, Saat.Simdi.AddSeconds(900));
            t.PinKilidi[personelId] = kilit;
            throw new Hata(p.Bos("pin_hash") ? $"{p.Metin("ad_soyad")} için tablet PIN tanımlı değil (personel kartından tanımlayın)." : $"PIN hatalı ({p.Metin("ad_soyad")}).");
        }
        // A correct PIN clears both the counter and any lock.
        t.PinKilidi.Remove(personelId);
        return p;
    }
    public static Kayit? TabletPersonel(Uygulama app)
    {
        var t = Tablet(app);
        // The idle limit is at least one minute and is converted to seconds.
        var bosta = Math.Max(1L, app.SektorAyarTam("tablet_bosta_dk", 5)) * 60;
        // boşta süresi dolmadıysa tablet oturumundaki personel; yoksa kullanıcıya bağlı aktif personel
        if (t.PersonelId != 0 && (Saat.Simdi - t.Zaman).TotalSeconds <= bosta && app.Bul("personel", t.PersonelId) is { } p && p.Bool("aktif"))
        {
            // Each successful read restarts the idle timer, so an active tablet user stays signed
            // in.
            t.Zaman = Saat.Simdi; return p;
        }
        // An expired or inactive session is cleared, and the personnel linked to the logged-in
        // user is used instead, or null.
        t.PersonelId = 0;
        var kid = app.Kimlik.KullaniciId ?? 0;
        return kid == 0 ? null : app.Listele("personel", new Kosul { ["kullanici_id"] = kid, ["aktif"] = 1 }, "id ASC", 1).FirstOrDefault();
    }
    public static Kayit TabletGiris(Uygulama app, long personelId, string pin)
    {
        // The PIN is trimmed with M before verification.
        var p = PinDogrula(app, personelId, M(pin));
        // The session stores only the personnel id and the time; TabletPersonel reads them back.
        var t = Tablet(app); t.PersonelId = p.Id; t.Zaman = Saat.Simdi;
        app.Bildir("basari", "Aktif personel: " + p.Metin("ad_soyad") + ". Kayıtlar bu kişinin adına düşer.");
        return p;
    }
    public static void TabletCikis(Uygulama app) { Tablet(app).PersonelId = 0; app.Bildir("bilgi", "Tablet oturumu kapatıldı."); }
    // ---- Durum listeleri ----
    public static readonly string[] Kurumda = { "aktif", "izinde", "hastanede" };
    /// <summary>Yatılı hizmet türleri.</summary>
    public static readonly string[] Yatili = { "yatili_yasli", "yatili_engelli", "kisa_sureli" };
    /// <summary>
    /// KapasiteDenetle counts these types for every service not in Yatili.
    /// </summary>
    public static readonly string[] Gunduzlu = { "gunduzlu_yasli", "gunduzlu_engelli" };
    public static readonly string[] Engelli = { "yatili_engelli", "gunduzlu_engelli" };
    /// <summary>
    /// States counted as given: they drive stock, PRN counts, undo rules and the freezing of
    /// orders.
    /// </summary>
    public static readonly string[] Verildi = { "verildi", "gec_verildi" };
    /// <summary>
    /// Reasoned non-administration states; together with Verildi and atlandi they keep an order
    /// from being deleted.
    /// </summary>
    public static readonly string[] Gerekceli = { "reddetti", "uyuyordu", "kustu", "stok_yok", "hekim_bekletti" };
    public static readonly string[] GerekceAciklamali = { "reddetti", "kustu", "hekim_bekletti" };
    /// <summary>
    /// Approved tahakkuk states: they lock a period for movements, and TahakkukTahsilatYenile moves
    /// a row between them as payments arrive.
    /// </summary>
    public static readonly string[] Onayli = { "onayli", "kismi_odendi", "odendi" };
    /// <summary>
    /// karma appears in both this list and Aile.
    /// </summary>
    public static readonly string[] Bakanlik = { "bakanlik", "karma" };
    public static readonly string[] Aile = { "ozel_aile", "karma" };
    /// <summary>
    /// Baseline scales every present resident needs at least once, checked in TakipListesi and
    /// DenetimMaddeleri.
    /// </summary>
    public static readonly string[] TemelOlcek = { "barthel", "morse", "braden", "mna_sf" };
    /// <summary>
    /// Includes on_kayit, so a pre-registered resident holds a bed in YatakUyum.
    /// </summary>
    public static readonly string[] KurumdaVeOnKayit = { "aktif", "izinde", "hastanede", "on_kayit" };
    /// <summary>
    /// Each entry holds a display name, a maximum and an optional item list; the maximum of an
    /// itemized scale equals the sum of its highest options (Barthel 100, Braden 23), and scales
    /// without items take a typed total.
    /// </summary>
    public static readonly IReadOnlyList<(string Anahtar, OlcekTanimi Tanim)> Olcekler = new List<(string Anahtar, OlcekTanimi Tanim)>
    {
        ("barthel", new OlcekTanimi("Barthel İndeksi", 100, new[]
        {
            Md("b_beslenme", "Beslenme", ("p0", "0 — Bağımlı"), ("p5", "5 — Yardımla (doğrama, yayma)"), ("p10", "10 — Bağımsız")),
            Md("b_banyo", "Banyo", ("p0", "0 — Bağımlı"), ("p5", "5 — Bağımsız")),
            Md("b_bakim", "Kişisel bakım (yüz, saç, diş, tıraş)", ("p0", "0 — Yardıma muhtaç"), ("p5", "5 — Bağımsız")),
            Md("b_giyinme", "Giyinme", ("p0", "0 — Bağımlı"), ("p5", "5 — Yarısını kendisi yapar"), ("p10", "10 — Bağımsız")),
            Md("b_bagirsak", "Bağırsak kontrolü", ("p0", "0 — İnkontinans"), ("p5", "5 — Ara sıra kaçırma"), ("p10", "10 — Kontinan")),
            Md("b_mesane", "Mesane kontrolü", ("p0", "0 — İnkontinans / sonda"), ("p5", "5 — Ara sıra kaçırma"), ("p10", "10 — Kontinan")),
            Md("b_tuvalet", "Tuvalet kullanımı", ("p0", "0 — Bağımlı"), ("p5", "5 — Biraz yardımla"), ("p10", "10 — Bağımsız")),
            Md("b_transfer", "Yatak-sandalye transferi", ("p0", "0 — Yapamaz"), ("p5", "5 — Büyük yardımla oturur"), ("p10", "10 — Az yardımla"), ("p15", "15 — Bağımsız")),
            Md("b_mobilite", "Düz zeminde hareket", ("p0", "0 — Hareketsiz"), ("p5", "5 — Tekerlekli sandalyeyle bağımsız"), ("p10", "10 — Yardımla yürür"), ("p15", "15 — Bağımsız yürür")),
            Md("b_merdiven", "Merdiven", ("p0", "0 — Çıkamaz"), ("p5", "5 — Yardımla"), ("p10", "10 — Bağımsız")),
        })),
        ("morse", new OlcekTanimi("Morse Düşme Ölçeği", 125, new[]
        {
            Md("m_oyku", "Son 3 ayda düşme öyküsü", ("p0", "0 — Yok"), ("p25", "25 — Var")),
            Md("m_ikincil", "İkincil tanı", ("p0", "0 — Yok"), ("p15", "15 — Var")),
            Md("m_yardim", "Yürüme yardımı", ("p0", "0 — Yok / yatak istirahati / hemşire yardımı"), ("p15", "15 — Baston, yürüteç, koltuk değneği"), ("p30", "30 — Mobilyaya tutunarak")),
            Md("m_iv", "IV tedavi / heparin kilidi", ("p0", "0 — Yok"), ("p20", "20 — Var")),
            Md("m_yuruyus", "Yürüyüş", ("p0", "0 — Normal / yatakta / tekerlekli sandalye"), ("p10", "10 — Zayıf"), ("p20", "20 — Bozuk")),
            Md("m_mental", "Mental durum", ("p0", "0 — Sınırlarının farkında"), ("p15", "15 — Sınırlarını unutuyor")),
        })),
        ("braden", new OlcekTanimi("Braden Bası Yarası Ölçeği", 23, new[]
        {
            Md("r_duyusal", "Duyusal algı", ("p1", "1 — Tamamen kısıtlı"), ("p2", "2 — Çok kısıtlı"), ("p3", "3 — Hafif kısıtlı"), ("p4", "4 — Kısıtlılık yok")),
            Md("r_nem", "Nem", ("p1", "1 — Sürekli nemli"), ("p2", "2 — Çok nemli"), ("p3", "3 — Ara sıra nemli"), ("p4", "4 — Nadiren nemli")),
            Md("r_aktivite", "Aktivite", ("p1", "1 — Yatağa bağımlı"), ("p2", "2 — Sandalyeye bağımlı"), ("p3", "3 — Ara sıra yürüyor"), ("p4", "4 — Sık yürüyor")),
            Md("r_hareket", "Hareket", ("p1", "1 — Tamamen hareketsiz"), ("p2", "2 — Çok kısıtlı"), ("p3", "3 — Hafif kısıtlı"), ("p4", "4 — Kısıtlılık yok")),
            Md("r_beslenme", "Beslenme", ("p1", "1 — Çok yetersiz"), ("p2", "2 — Muhtemelen yetersiz"), ("p3", "3 — Yeterli"), ("p4", "4 — Mükemmel")),
            Md("r_surtunme", "Sürtünme ve tahriş", ("p1", "1 — Sorun var"), ("p2", "2 — Potansiyel sorun"), ("p3", "3 — Belirgin sorun yok")),
        })),
        ("mna_sf", new OlcekTanimi("MNA-SF Beslenme Taraması", 14, new[]
        {
            Md("n_istah", "Son 3 ayda besin alımında azalma", ("p0", "0 — Ciddi azalma"), ("p1", "1 — Orta azalma"), ("p2", "2 — Azalma yok")),
            Md("n_kilo", "Son 3 ayda kilo kaybı", ("p0", "0 — 3 kg üzeri"), ("p1", "1 — Bilmiyor"), ("p2", "2 — 1-3 kg"), ("p3", "3 — Kayıp yok")),
            Md("n_hareket", "Hareketlilik", ("p0", "0 — Yatak / sandalyeye bağımlı"), ("p1", "1 — Kalkıyor, dışarı çıkmıyor"), ("p2", "2 — Dışarı çıkabiliyor")),
            Md("n_stres", "Son 3 ayda akut hastalık / psikolojik stres", ("p0", "0 — Evet"), ("p2", "2 — Hayır")),
            Md("n_noro", "Nöropsikolojik sorun", ("p0", "0 — Ağır demans / depresyon"), ("p1", "1 — Hafif demans"), ("p2", "2 — Sorun yok")),
            Md("n_bki", "Beden kitle indeksi", ("p0", "0 — 19 altı"), ("p1", "1 — 19-21"), ("p2", "2 — 21-23"), ("p3", "3 — 23 ve üzeri")),
        })),
        ("mmse", new OlcekTanimi("MMSE (Mini Mental Durum)", 30, null)),
        ("gds15", new OlcekTanimi("GDS-15 (Geriatrik Depresyon)", 15, null)),
    };
    /// <summary>
    /// Days until the next assessment; Braden drops to 7 days at high risk in DegerlendirmeOnce.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> Periyot = new Dictionary<string, int> { ["barthel"] = 180, ["morse"] = 90, ["braden"] = 30, ["mna_sf"] = 90, ["mmse"] = 365, ["gds15"] = 180 };

    // ---- Personel ----
    public static Kayit PersonelOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        // pin_yeni is cleared on every save, so only the hash is ever stored.
        var pin = M(p["pin_yeni"]); p["pin_yeni"] = null;
        // The PIN must be 4 to 6 digits; an empty pin_yeni keeps the existing hash.
        if (pin.Length > 0) { if (!Regex.IsMatch(pin, @"^\d{4,6}$")) throw new Hata("Tablet PIN 4-6 haneli rakamlardan oluşmalıdır."); p["pin_hash"] = Kimlik.SifreOzeti(pin); }
        // kadro_grubu is derived from gorev only when empty; unknown roles fall to destek.
        if (p.Bos("kadro_grubu")) p["kadro_grubu"] = p.Metin("gorev") switch { "hekim" or "hemsire" or "saglik_memuru" => "saglik", "bakim_personeli" or "yasli_bakim_teknikeri" => "bakim", "fizyoterapist" or "ozel_egitim_ogretmeni" or "sosyal_calismaci" or "psikolog" or "diyetisyen" => "meslek_elemani", "idari" or "sorumlu_mudur" => "idari", _ => "destek" };
        return p;
    }
    public static void PersonelSilOnce(Kayit k, Uygulama app)
    {
        // Personnel with any recorded dose or care note cannot be deleted.
        if (app.Say("ilac_uygulama", new Kosul { ["uygulayan_id"] = k.Id }) + app.Say("bakim_kaydi", new Kosul { ["kaydeden_id"] = k.Id }) > 0)
            throw new Hata("Kaydı olan personel silinemez; \"Aktif\" işaretini kaldırın.");
    }
    // ---- Bakım & Vital Bulgular ----
    /// <summary>Vital değerlendirmesi: kritik / uyarı seviyesi ve metinleri. SpO2 için sakinin spo2_alt_esik'i (yoksa 90) kullanılır.</summary>
    public static (string Seviye, List<string> Metinler) VitalDegerlendir(Kayit b, Kayit? s)
    {
        // Missing values return null, so each check below is skipped for an unmeasured sign.
        decimal? V(string a) => Cevir.NullVeyaBos(b[a]) ? null : Cevir.Ondalik(b[a]);
        string Y(decimal x) => Tr.SayiKisa(x);
        var kritik = new List<string>(); var uyari = new List<string>();
        // Systolic 180 and above or 90 and below is critical; 160 to 179 is a warning.
        if (V("sistolik") is { } sa) { if (sa >= 180 || sa <= 90) kritik.Add("Sistolik " + Y(sa)); else if (sa >= 160) uyari.Add("Sistolik " + Y(sa)); }
        if (V("diastolik") is { } di && di >= 110) kritik.Add("Diastolik " + Y(di));
        if (V("nabiz") is { } nb) { if (nb < 50 || nb > 120) kritik.Add("Nabız " + Y(nb)); else if (nb > 100) uyari.Add("Nabız " + Y(nb)); }
        if (V("ates") is { } at) { if (at >= 39) kritik.Add("Ateş " + Tr.SayiKisa(at, 1)); else if (at >= 38) uyari.Add("Ateş " + Tr.SayiKisa(at, 1)); }
        if (V("spo2") is { } sp)
        {
            // The resident's own threshold applies, 90 when missing or zero.
            var alt = s?.Tam("spo2_alt_esik") ?? 0; if (alt == 0) alt = 90;
            // Below the threshold is critical, within three points above it a warning: with 90, a
            // reading of 92 warns and 93 passes.
            if (sp < alt) kritik.Add($"SpO2 %{Y(sp)} (alt eşik {alt})"); else if (sp < alt + 3) uyari.Add("SpO2 %" + Y(sp));
        }
        if (V("solunum") is { } so && (so < 10 || so > 25)) kritik.Add("Solunum " + Y(so) + "/dk");
        // Glucose below 70 or above 300 is critical; 250 to 300 is a warning.
        if (V("kan_sekeri") is { } ks) { if (ks < 70 || ks > 300) kritik.Add("Kan şekeri " + Y(ks)); else if (ks >= 250) uyari.Add("Kan şekeri " + Y(ks)); }
        // Critical texts come before warnings, and the level is the worst one found.
        return (kritik.Count > 0 ? "kritik" : uyari.Count > 0 ? "uyari" : "yok", kritik.Concat(uyari).ToList());
    }
    public static Kayit BakimOnce(Kayit b, Kayit? eski, Uygulama app)
    {
        var tur = b.Metin("tur");
        var s = !b.Bos("sakin_id") ? app.Bul("sakin", b.Tam("sakin_id")) : null;
        // Only a devir_notu may be saved without a resident.
        if (s is null && tur != "devir_notu") throw new Hata("Sakin seçin (sakinsiz kayıt yalnızca genel devir notunda olur).");
        var zaman = b.MetinVeyaNull("zaman") ?? Tr.Simdi();
        if (b.Bos("vardiya"))
        {
            // The hour is read from characters 11-12 of the time; an unreadable hour counts as 0.
            var saat = zaman.Length >= 13 && int.TryParse(zaman.AsSpan(11, 2), out var hh) ? hh : 0;
            // Hours 8-15 give sabah, 16-23 aksam, and 0-7 gece.
            b["vardiya"] = saat is >= 8 and < 16 ? "sabah" : saat >= 16 ? "aksam" : "gece";
        }
        var (seviye, mesajlar) = VitalDegerlendir(b, s);
        if (tur == "kilo" && s is not null && !b.Bos("kilo"))
        {
            // Compares against the latest weight from 20 to 45 days before this record, leaving
            // out the record itself when edited.
            var o = app.Db.Satir("SELECT `kilo`, `zaman` FROM `bakim_kaydi` WHERE `sakin_id` = ? AND `tur` = 'kilo' AND `id` <> ? AND `zaman` <= ? AND `zaman` >= ? ORDER BY `zaman` DESC LIMIT 1",
                s.Id, eski?.Id ?? 0, Zaman(ZamanCoz(zaman).AddDays(-20)), Zaman(ZamanCoz(zaman).AddDays(-45)));
            // A loss of 5% or more warns: 80 kg down to 76 kg is exactly 5%. The level rises to
            // uyari but never lowers kritik.
            if (o is not null && o.Ondalik("kilo") > 0 && (o.Ondalik("kilo") - b.Ondalik("kilo")) / o.Ondalik("kilo") * 100 is var kayipP && kayipP >= 5)
            { mesajlar.Add($"Yaklaşık 30 günde %{Tr.SayiKisa(kayipP, 1)} kilo kaybı — MNA-SF beslenme değerlendirmesi yapın"); seviye = seviye == "kritik" ? "kritik" : "uyari"; }
        }
        if (tur == "ogun" && b.Metin("yeme_orani") == "yemedi" && s is not null)
        {
            var gun = Gun(zaman);
            // Two earlier poor meals on the same day make this one the third, which triggers the
            // warning.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `bakim_kaydi` WHERE `sakin_id` = ? AND `tur` = 'ogun' AND `yeme_orani` IN ('az','yemedi') AND `zaman` >= ? AND `zaman` <= ? AND `id` <> ?",
                    s.Id, gun + " 00:00:00", gun + " 23:59:59", eski?.Id ?? 0) >= 2)
            { mesajlar.Add("Gün içinde 3. öğün az / hiç yenmedi — hemşireye bildirin"); seviye = seviye == "kritik" ? "kritik" : "uyari"; }
        }
        // The stored level and text are recomputed on every save from the values in the record.
        b["uyari_seviyesi"] = seviye; b["uyari_metni"] = mesajlar.Count > 0 ? string.Join("; ", mesajlar) : null;
        return b;
    }
    /// <summary>Bir bölgedeki ilk yara bakımı kabulden ya da son hastane dönüşünden 72 saat sonra girildiyse kurumda gelişen bası yarası için olay kaydı taslağı açılır.</summary>
    public static void BakimSonra(Kayit b, Kayit? eski, Uygulama app)
    {
        // Only new wound-care records with a site are considered.
        if (eski is not null || b.Metin("tur") != "yara_bakim" || b.Bos("sakin_id") || M(b["yara_bolge"]).Length == 0) return;
        var sid = b.Tam("sakin_id");
        var bolge = Norm(b["yara_bolge"]);
        foreach (var o in app.Listele("bakim_kaydi", new Kosul { ["sakin_id"] = sid, ["tur"] = "yara_bakim", ["id !="] = b.Id }))
            if (Norm(o["yara_bolge"]) == bolge) return;
        var s = app.Bul("sakin", sid);
        // 72 saat kuralı: kabulden ya da son hastane dönüşünden sonraki 72 saat içindeki yara kurumda gelişmiş sayılmaz
        var zaman = b.Metin("zaman");
        // Without an admission date the window never ends, so no incident is created.
        var kural = s is null || s.Bos("kabul_tarihi") ? DateTime.MaxValue : TarihCoz(s["kabul_tarihi"]).AddHours(72);
        // The latest hospital return on or before this record's day is used.
        var sonHastane = app.Db.DegerMetin("SELECT MAX(`bitis`) FROM `devam_hareket` WHERE `sakin_id` = ? AND `tur` = 'hastane' AND `bitis` IS NOT NULL AND `bitis` <= ?", sid, Gun(zaman));
        if (!string.IsNullOrEmpty(sonHastane))
            if (TarihCoz(sonHastane).AddHours(72) is var h && h > kural) kural = h;
        // Wounds recorded within the window are not treated as developed in the facility.
        if (ZamanCoz(zaman) <= kural) return;
        var evre = b.Metin("yara_evre");
        // Stage evre_1, evre_2 or no stage gives hafif; any later stage gives orta.
        app.Kaydet("olay_kaydi", new Kayit
        {
            ["sakin_id"] = sid, ["olay_zamani"] = zaman, ["yer"] = "oda", ["tur"] = "basi_yarasi_gelisimi",
            ["ciddiyet"] = evre is "evre_1" or "evre_2" or "" ? "hafif" : "orta",
            ["aciklama"] = "Kurumda gelişen bası yarası: " + b.Metin("yara_bolge") + (evre.Length > 0 ? ", " + app.Goster("bakim_kaydi", "yara_evre", evre) : string.Empty) + ". Bakım kaydından otomatik taslak; Braden değerlendirmesi ve bakım planı gözden geçirmesi yapın.",
            ["bildiren_id"] = b.Bos("kaydeden_id") ? null : b.Tam("kaydeden_id"), ["durum"] = "acik",
        }, null, null, KaydetSecenek.SessizSecenek);
    }
    /// <summary>
    /// Latest vital or glucose record by time, null when none.
    /// </summary>
    public static Kayit? SonVital(Uygulama app, long sakinId) => app.Listele("bakim_kaydi", new Kosul { ["sakin_id"] = sakinId, ["tur"] = new[] { "vital", "kan_sekeri" } }, "zaman DESC", 1).FirstOrDefault();
    public static string VitalOzet(Kayit v)
    {
        var p = new List<string>();
        // Blood pressure is shown when the systolic value exists, even if the diastolic one is
        // missing.
        if (!Cevir.NullVeyaBos(v["sistolik"])) p.Add("TA " + v.Tam("sistolik") + "/" + v.Tam("diastolik"));
        if (!Cevir.NullVeyaBos(v["nabiz"])) p.Add("N " + v.Tam("nabiz"));
        if (!Cevir.NullVeyaBos(v["ates"])) p.Add("A " + Tr.SayiKisa(v.Ondalik("ates"), 1));
        if (!Cevir.NullVeyaBos(v["spo2"])) p.Add("SpO2 " + v.Tam("spo2"));
        if (!Cevir.NullVeyaBos(v["kan_sekeri"])) p.Add("KŞ " + v.Tam("kan_sekeri"));
        // Parts are joined with " · "; a record with no values gives "—".
        return p.Count > 0 ? string.Join(" · ", p) : "—";
    }
    // ---- Olay / Kalite ----
    public static Kayit OlayOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        // The flag is recomputed on every save from severity and type, so it cannot be set by
        // hand.
        o["il_mudurlugu_bildirimi_gerekli"] = o.Metin("ciddiyet") is "agir" or "olum" || o.Metin("tur") is "vefat" or "kaybolma_kacma" or "istismar_supheli" or "enfeksiyon_salgin" or "yangin_tahliye" ? 1 : 0;
        var durum = o.MetinVeyaNull("durum") ?? "acik";
        if (durum == "kapandi" && o.Metin("ciddiyet") != "zarar_yok")
        {
            // Closing an event that caused harm needs a root cause, a measure and a reviewer; an
            // inceleyen_id of 0 counts as missing.
            var eksik = new[] { ("kok_neden", "kök neden"), ("alinan_onlem", "alınan önlem"), ("inceleyen_id", "inceleyen") }
                .Where(x => M(o[x.Item1]).Length == 0 || (x.Item1 == "inceleyen_id" && o.Tam("inceleyen_id") == 0)).Select(x => x.Item2).ToList();
            if (eksik.Count > 0) throw new Hata("Olayı kapatmak için doldurun: " + string.Join(", ", eksik) + ".");
        }
        // Closing needs hemsire or admin; re-saving an already closed event skips this check.
        if (durum == "kapandi" && eski?.Metin("durum") != "kapandi" && !Rol(app, "hemsire")) throw new Hata("Olayı yalnızca hemşire ya da yönetici kapatabilir.");
        // Only an admin may move a closed event back to another state.
        if (eski is not null && eski.Metin("durum") == "kapandi" && durum != "kapandi" && !Yonetici(app)) throw new Hata("Kapanan olayı yalnızca yönetici yeniden açabilir.");
        return o;
    }
    public static void OlaySonra(Kayit o, Kayit? eski, Uygulama app)
    {
        // A new vefat event creates a vefat movement for the resident unless one already exists.
        if (eski is null && o.Metin("tur") == "vefat" && !o.Bos("sakin_id")
            && app.Say("devam_hareket", new Kosul { ["sakin_id"] = o.Tam("sakin_id"), ["tur"] = "vefat" }) == 0)
            try
            {
                // The movement goes through Kaydet, so DevamOnce and DevamSonra run for it; a Hata
                // there becomes a warning, and the event itself is still saved.
                app.Db.KayitNoktasi(() => app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = o.Tam("sakin_id"), ["tur"] = "vefat", ["baslangic"] = Gun(o["olay_zamani"]), ["aciklama"] = "Olay kaydından otomatik: " + o.Metin("olay_no") }, null, null, KaydetSecenek.SessizSecenek));
            }
            catch (Hata x) { app.Bildir("uyari", "Vefat devam hareketi açılamadı: " + x.Message); }
    }
    public static void OlaySilOnce(Kayit k, Uygulama app)
    {
        // Closed events cannot be deleted.
        if (k.Metin("durum") == "kapandi") throw new Hata("Kapanmış olay kaydı silinemez.");
    }

    // ---- Faturalama & Cari ----
    public static int Bolen(Uygulama app, string ayBasi) { var b = (int)app.SektorAyarTam("gun_bolen", 30); return b > 0 ? b : DateTime.DaysInMonth(TarihCoz(ayBasi).Year, TarihCoz(ayBasi).Month); }
    /// <summary>
    /// Counts days carrying one code.
    /// </summary>
    static int Say(OrderedDictionary<string, string> kodlar, string kod) => kodlar.Values.Count(k => k == kod);
    public static HakedisSatiri HakedisSatir(Uygulama app, Kayit s, string bas, string bit, HakedisParametre? p = null)
    {
        // Explicit parameters override the settings, so a caller can price a period under other
        // limits.
        var yillikLimit = p?.Limit ?? (int)app.SektorAyarTam("yillik_izin_limiti_gun", 60);
        var hastaneLimit = p?.HastaneLimit ?? (int)app.SektorAyarTam("hastane_odenen_gun", 30);
        var ayIc = p?.Aylik ?? app.SektorAyarOndalik("bakanlik_aylik_bakim_ucreti", 38000);
        var bolen = p?.Bolen ?? Bolen(app, bas);
        var har = app.Listele("devam_hareket", new Kosul { ["sakin_id"] = s.Id }, "baslangic ASC, id ASC");
        // bakanlık karar tarihinden önceki günler sayılmaz
        var kesinti = !s.Bos("bakanlik_karar_tarihi") ? Gun(s["bakanlik_karar_tarihi"]) : null;
        // Day codes for the period, built from the movement list loaded once above.
        var kodlar = GunKodlari(app, s, bas, bit, har);
        int toplam = 0, kurumda = 0, izin = 0, hastane = 0;
        foreach (var (gun, kod) in kodlar)
        {
            // Days with no admission or after departure are not counted at all.
            if (kod is "" or "A" or "V") continue;
            // Days before the decision date are skipped.
            if (kesinti is not null && string.CompareOrdinal(gun, kesinti) < 0) continue;
            toplam++;
            if (kod == "K") kurumda++;
            if (kod == "İ") izin++;
            if (kod == "H") hastane++;
        }
        // yıl içi kümülatif izin (1 Ocak – dönem başı arası)
        var bas0 = bas[..4] + "-01-01";
        var yilIci = 0;
        // Leave days from the year start up to the day before the period count against the yearly
        // limit; a period starting on the first day of the year has none.
        if (string.CompareOrdinal(bas, bas0) > 0)
            foreach (var (gun, kod) in GunKodlari(app, s, bas0, Ekle(bas, -1), har))
            {
                if (kod != "İ") continue;
                if (kesinti != null && string.CompareOrdinal(gun, kesinti) < 0) continue;
                yilIci++;
            }
        // Paid leave is capped by what is left of the yearly limit: limit 60, 55 already used and
        // 8 this period give 5 paid and 3 unpaid.
        var izinOdenecek = Math.Min(izin, Math.Max(0, yillikLimit - yilIci));
        // Hospital days are capped per period, not across the year.
        var hastaneOdenecek = Math.Min(hastane, Math.Max(0, hastaneLimit));
        var odenebilir = kurumda + izinOdenecek + hastaneOdenecek;
        // Daily price is the monthly amount over the divisor: 38000 / 30 = 1266.67.
        var gunlukFiyat = Yuvarla(ayIc / Math.Max(1, bolen), 2);
        // A full month needs a period from day 01 to the month end with every day payable; it then
        // pays the monthly amount instead of days x price, so 31 payable days give 38000 rather
        // than 31 x 1266.67.
        var tamAy = odenebilir >= kodlar.Count && bas.Substring(8, 2) == "01" && bit == AySonu(bas);
        var tutar = tamAy ? Yuvarla(ayIc, 2) : Yuvarla((decimal)odenebilir * gunlukFiyat, 2);
        var satir = new HakedisSatiri { Sakin = s, Toplam = toplam, Bulundugu = kurumda, Izin = izin, Hastane = hastane, YilIci = yilIci, OdIzin = izinOdenecek, OdHastane = hastaneOdenecek, Odenebilir = odenebilir, Gunluk = gunlukFiyat, TamAy = tamAy, Tutar = tutar, Aylik = ayIc, Bolen = bolen };
        // A missing decision number is an error, unlike the warnings below.
        if (M(s["bakanlik_karar_no"]).Length == 0) satir.Hatalar.Add("Bakım ücreti karar no yok");
        if (Engelli.Contains(s.Metin("hizmet_turu")))
        {
            // Takes the latest report end, with a missing end counted as "9999-12-31".
            var raporBitis = app.Db.DegerMetin("SELECT MAX(COALESCE(`gecerlilik_bitis`, '9999-12-31')) FROM `belge_takip` WHERE `sakin_id` = ? AND `belge_turu` = 'engelli_saglik_raporu'", s.Id);
            if (string.IsNullOrEmpty(raporBitis) || string.CompareOrdinal(raporBitis, bas) < 0) satir.Uyarilar.Add("Geçerli engelli sağlık raporu yok");
            else if (string.CompareOrdinal(raporBitis, bit) <= 0) satir.Uyarilar.Add("Engelli sağlık raporu dönem içinde bitiyor (" + Tr.TarihBicim(raporBitis) + ")");
        }
        if (izin > izinOdenecek) satir.Uyarilar.Add($"Yıllık izin limiti aşıldı: {izin - izinOdenecek} izin günü ödenmez");
        if (hastane > hastaneOdenecek) satir.Uyarilar.Add($"{hastane - hastaneOdenecek} hastane günü ödenmez");
        // Departures or deaths within the period without a notification date raise a warning each.
        foreach (var h in har) { var hBas = Gun(h["baslangic"]); if (h.Metin("tur") is "ayrilis" or "vefat" && string.CompareOrdinal(hBas, bas) >= 0 && string.CompareOrdinal(hBas, bit) <= 0 && h.Bos("bakanliga_bildirim_tarihi")) satir.Uyarilar.Add((h.Metin("tur") == "vefat" ? "Vefat" : "Ayrılış") + " bildirimi yapılmamış (" + Tr.TarihBicim(hBas) + ")"); }
        return satir;
    }
    /// <summary>
    /// A full month becomes one unit at the monthly amount, otherwise payable days at the daily
    /// price.
    /// </summary>
    public static Kayit HakedisKalemi(HakedisSatiri r, string donemAdi)
    {
        return new Kayit
        {
            ["sakin_id"] = r.Sakin.Id,
            ["hizmet"] = "bakanlik_bakim_ucreti",
            ["aciklama"] = r.Sakin.Metin("ad_soyad") + " — " + donemAdi + " bakım ücreti" + (r.TamAy ? " (tam ay)" : $" ({r.Odenebilir} ödenebilir gün)"),
            ["toplam_gun"] = r.Toplam,
            ["bulundugu_gun"] = r.Bulundugu,
            ["izin_gun"] = r.Izin,
            ["hastane_gun"] = r.Hastane,
            ["odenebilir_gun"] = r.Odenebilir,
            ["uyari"] = r.Uyarilar.Count > 0 ? string.Join("; ", r.Uyarilar) : null,
            ["miktar"] = r.TamAy ? 1 : r.Odenebilir,
            ["birim_fiyat"] = r.TamAy ? Yuvarla(r.Aylik, 2) : r.Gunluk,
        };
    }
    /// <summary>
    /// Expects "yyyy-MM..." input; characters 5-6 give the month number passed to Tr.AyAdi.
    /// </summary>
    public static string DonemAdi(string a) => Tr.AyAdi(int.Parse(a[5..7], Inv)) + " " + a[..4];
    /// <summary>Aile tahakkuku kalemleri: tam ayda aylık ücret, kıst ayda kalınan gün kadar; yatağın ücret farkı ve eşiği aşan izin günleri için indirim.</summary>
    public static AileTahakkukSatiri? AileTahakkukSatir(Uygulama app, Kayit s, string bas, string bit)
    {
        var har = app.Listele("devam_hareket", new Kosul { ["sakin_id"] = s.Id }, "baslangic ASC, id ASC");
        var kodlar = GunKodlari(app, s, bas, bit, har);
        // Present, leave and hospital days all count as days stayed.
        var kalinan = kodlar.Values.Count(k => k is ("K" or "İ" or "H"));
        // No stayed day means no line for this resident.
        if (kalinan <= 0) return null;
        var ayGun = kodlar.Count;
        Kayit gunBilgi(Kayit k)
        {
            // Every line gets the same day counts for the whole period.
            k["toplam_gun"] = ayGun; k["bulundugu_gun"] = kodlar.Values.Count(x => x == "K"); k["izin_gun"] = kodlar.Values.Count(x => x == "İ"); k["hastane_gun"] = kodlar.Values.Count(x => x == "H"); k["odenebilir_gun"] = kalinan;
            return k;
        }
        var bolen = Bolen(app, bas);
        var aylik = s.Ondalik("aylik_ucret");
        var donem = DonemAdi(bas);
        // A full month here only needs every day stayed.
        var tamAy = kalinan >= ayGun;
        // A partial month charges stayed days at the monthly fee over the divisor: 30000 / 30 =
        // 1000, so 12 days give 12000.
        var kalemler = new List<Kayit> { tamAy ? gunBilgi(new Kayit { ["sakin_id"] = s.Id, ["hizmet"] = "aylik_bakim", ["aciklama"] = "Aylık bakım ücreti — " + donem, ["miktar"] = 1, ["birim_fiyat"] = aylik })
            : gunBilgi(new Kayit { ["sakin_id"] = s.Id, ["hizmet"] = "kist_bakim", ["aciklama"] = $"Kıst bakım ücreti — {donem}: {kalinan} gün / {bolen}", ["miktar"] = kalinan, ["birim_fiyat"] = Yuvarla(aylik / bolen, 2) }) };
        // Oda farkı — tam ayda aylık, kıst ayda kalınan gün kadar
        var yatak = !s.Bos("yatak_id") ? app.Bul("yatak", s.Tam("yatak_id")) : null;
        // A bed without a price difference adds no room line.
        var odaFarki = yatak?.Ondalik("ucret_farki") ?? 0m;
        if (odaFarki > 0)
            kalemler.Add(tamAy
                ? new Kayit { ["sakin_id"] = s.Id, ["hizmet"] = "oda_farki", ["aciklama"] = "Oda farkı (" + yatak!.Metin("kod") + ")", ["miktar"] = 1, ["birim_fiyat"] = odaFarki }
                : new Kayit { ["sakin_id"] = s.Id, ["hizmet"] = "oda_farki", ["aciklama"] = "Oda farkı (" + yatak!.Metin("kod") + $"), {kalinan} gün", ["miktar"] = kalinan, ["birim_fiyat"] = Yuvarla(odaFarki / bolen, 2) });
        // İzin indirimi — eşiği aşan izin günleri indirim oranıyla düşülür
        var izinEsik = (int)app.SektorAyarTam("izin_indirim_esik_gun", 15);
        var izinOran = app.SektorAyarOndalik("izin_indirim_orani", 50);
        // A rate of zero turns off the leave discount.
        if (izinOran > 0)
            foreach (var h in har)
                if (h.Metin("tur") == "izin")
                {
                    var hBas = Gun(h["baslangic"]); var hBit = h.Bos("bitis") ? "9999-12-31" : Gun(h["bitis"]);
                    // Counts leave days of this movement that fall inside the period; the
                    // threshold applies per movement.
                    var gun = kodlar.Count(kv => kv.Value == "İ" && string.CompareOrdinal(kv.Key, hBas) >= 0 && string.CompareOrdinal(kv.Key, hBit) < 0);
                    var indirilecek = Math.Max(0, gun - izinEsik);
                    // Days above the threshold are discounted: 20 leave days, threshold 15, rate
                    // 50, fee 30000, divisor 30 give 5 x -500 = -2500.
                    if (indirilecek > 0)
                        kalemler.Add(new Kayit { ["sakin_id"] = s.Id, ["hizmet"] = "izin_indirimi", ["aciklama"] = $"İzin indirimi: {gun} gün izin, {izinEsik} gün eşik, {indirilecek} gün × %{Tr.SayiKisa(izinOran)}", ["izin_gun"] = gun, ["miktar"] = indirilecek, ["birim_fiyat"] = -Yuvarla(aylik / bolen * izinOran / 100m, 2) });
                }
        // Each line is rounded before summing, the same rule TahakkukOnce uses to compare approved
        // totals.
        var toplam = kalemler.Sum(k => Yuvarla(k.Ondalik("miktar") * k.Ondalik("birim_fiyat"), 2));
        return new AileTahakkukSatiri(s, kalinan, tamAy, kalemler, Yuvarla(toplam, 2));
    }
    /// <summary>Sakinin fatura muhatabı yakını: kartta seçili olan, yoksa ilk aktif fatura muhatabı yakın.</summary>
    public static long? Muhatap(Uygulama app, Kayit s) =>
        !s.Bos("fatura_muhatabi_id") ? s.Tam("fatura_muhatabi_id") :
        app.Listele("yakin", new Kosul { ["sakin_id"] = s.Id, ["fatura_muhatabi"] = 1, ["aktif"] = 1 }, "id ASC", 1).FirstOrDefault()?.Id;
    public static Kayit TahakkukOnce(Kayit t, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Missing type and status default to aile_aylik and taslak.
        var tur = t.MetinVeyaNull("tur") ?? "aile_aylik"; var durum = t.MetinVeyaNull("durum") ?? "taslak";
        if (eski is not null && Onayli.Contains(eski.Metin("durum")))
        {
            if (durum == "taslak") throw new Hata("Onaylanmış tahakkuk taslağa döndürülemez; iptal edip yenisini hazırlayın.");
            // Lines of an approved row may change only if their rounded sum stays within 0.009 of
            // the stored ara_toplam.
            if (kalemler is not null && Math.Abs(kalemler.Sum(k => Yuvarla(k.Ondalik("miktar") * k.Ondalik("birim_fiyat"), 2)) - eski.Ondalik("ara_toplam")) > 0.009m)
                throw new Hata("Onaylanmış tahakkukun kalemleri değiştirilemez; fark için ek tahakkuk ya da düzeltme kaydı girin.");
            // Discount, VAT rate, type and resident are locked, compared with AyniDeger so numeric
            // formatting does not count as a change.
            foreach (var a in new[] { "indirim", "kdv_orani", "tur", "sakin_id" }) if (!AyniDeger(eski[a], t[a])) throw new Hata("Onaylanmış tahakkukta tutar, tür ve sakin değiştirilemez.");
            // From an approved state the row can only stay approved or become iptal.
            if (!Onayli.Contains(durum) && durum != "iptal") throw new Hata("Geçersiz durum geçişi.");
        }
        // First approval, on creation or from taslak, needs an admin.
        if (durum == "onayli" && (eski is null || eski.Metin("durum") == "taslak") && !Yonetici(app)) throw new Hata("Tahakkuk ve hak edişi yönetici onaylar.");
        // donem is the "yyyy-MM" part of donem_bas; an empty donem_bit becomes that month's last
        // day.
        if (!t.Bos("donem_bas")) { t["donem"] = Gun(t["donem_bas"])[..Math.Min(7, Gun(t["donem_bas"]).Length)]; if (t.Bos("donem_bit")) t["donem_bit"] = AySonu(t["donem_bas"]); }
        if (!t.Bos("donem_bit") && !t.Bos("donem_bas") && string.CompareOrdinal(t.Metin("donem_bit"), t.Metin("donem_bas")) < 0) throw new Hata("Dönem sonu başından önce olamaz.");
        if (tur is "aile_aylik" or "ek_hizmet" or "depozito")
        {
            var s = !t.Bos("sakin_id") ? app.Bul("sakin", t.Tam("sakin_id")) : null; if (s is null) throw new Hata("Aile tahakkukunda sakin seçin.");
            // An empty recipient defaults to Muhatap: the card's choice, else the first active
            // billing relative.
            if (t.Bos("muhatap_yakin_id")) t["muhatap_yakin_id"] = Muhatap(app, s);
            t["muhatap_kurum"] = null;
        }
        else
        {
            // Other types drop the resident and get a default institutional recipient.
            t["sakin_id"] = null; if (M(t["muhatap_kurum"]).Length == 0) t["muhatap_kurum"] = "Aile ve Sosyal Hizmetler İl Müdürlüğü";
        }
        // aynı sakin + dönem + tür tekrar tahakkuku engellenir
        if (tur is "aile_aylik" or "bakanlik_hakedis" && !t.Bos("donem") && durum != "iptal")
        {
            // Non-cancelled rows of the same type and period count as duplicates, leaving out the
            // row being edited.
            var dk = new Kosul { ["tur"] = tur, ["donem"] = t.Metin("donem"), ["durum !="] = "iptal", ["id !="] = eski?.Id ?? 0 };
            // Family rows are unique per resident; hakedis rows are unique per period across all
            // residents.
            if (tur == "aile_aylik") dk["sakin_id"] = t.Tam("sakin_id");
            if (app.Say("tahakkuk", dk) > 0) throw new Hata("Bu dönem için " + (tur == "aile_aylik" ? "bu sakine aile tahakkuku" : "bakanlık hak edişi") + " zaten var (mükerrer tahakkuk engellendi).");
        }
        // The due date defaults to the issue date plus vade_gun, 5 by default.
        if (t.Bos("vade_tarihi") && !t.Bos("duzenleme_tarihi")) t["vade_tarihi"] = Ekle(t["duzenleme_tarihi"], (int)app.SektorAyarTam("vade_gun", 5));
        // The collected amount is never taken from input; it keeps the stored value until
        // TahakkukTahsilatYenile recomputes it.
        t["tahsil_edilen"] = eski?.Ondalik("tahsil_edilen") ?? 0m;
        return t;
    }
    public static void TahakkukSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        var id = t.Id;
        // Takes the first posting of this tahakkuk to the account, if any.
        var cariKayit = app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `tahakkuk_id` = ? AND `tur` = 'tahakkuk' ORDER BY `id` ASC LIMIT 1", id);
        // Onaylanınca tahakkuk borcu cariye işlenir
        if (Onayli.Contains(t.Metin("durum")) && cariKayit is null && t.Ondalik("genel_toplam") > 0)
            app.Kaydet("cari_hareket", new Kayit
            {
                ["hesap"] = "bakim_cari", ["tur"] = "tahakkuk",
                ["sakin_id"] = t.Bos("sakin_id") ? null : t.Tam("sakin_id"),
                ["yakin_id"] = t.Bos("muhatap_yakin_id") ? null : t.Tam("muhatap_yakin_id"),
                ["tarih"] = t.Bos("duzenleme_tarihi") ? Tr.Bugun() : t.Metin("duzenleme_tarihi"),
                ["tutar"] = t.Ondalik("genel_toplam"), ["tahakkuk_id"] = id,
                ["aciklama"] = t.Metin("belge_no") + " " + app.Goster("tahakkuk", "tur", t.Metin("tur")) + " (" + t.Metin("donem") + ")",
            }, null, null, KaydetSecenek.SessizSecenek);
        // Cancelling after posting writes one reversing entry for the posted borc; the count check
        // stops a second reversal.
        if (t.Metin("durum") == "iptal" && cariKayit is not null && app.Say("cari_hareket", new Kosul { ["tahakkuk_id"] = id, ["tur"] = "duzeltme_alacak" }) == 0)
            app.Kaydet("cari_hareket", new Kayit { ["hesap"] = "bakim_cari", ["tur"] = "duzeltme_alacak", ["sakin_id"] = cariKayit["sakin_id"], ["yakin_id"] = cariKayit["yakin_id"], ["tarih"] = Tr.Bugun(), ["tutar"] = cariKayit.Ondalik("borc"), ["tahakkuk_id"] = id, ["aciklama"] = t.Metin("belge_no") + " iptali (ters kayıt)" }, null, null, KaydetSecenek.SessizSecenek);
        // Payment totals and status are refreshed after every save.
        TahakkukTahsilatYenile(app, id);
    }
    public static void TahakkukSilOnce(Kayit k, Uygulama app)
    {
        // Approved rows, or rows with any account entries, cannot be deleted.
        if (Onayli.Contains(k.Metin("durum")) || app.Say("cari_hareket", new Kosul { ["tahakkuk_id"] = k.Id }) > 0)
            throw new Hata("Onaylanmış ya da cari hareketi olan tahakkuk silinemez; durumunu \"İptal\" yapın.");
    }
    /// <summary>
    /// Recomputes collected and remaining amounts and moves approved rows between onayli,
    /// kismi_odendi and odendi.
    /// </summary>
    public static void TahakkukTahsilatYenile(Uygulama app, long id)
    {
        var t = app.Bul("tahakkuk", id); if (t is null) return;
        // Collected is payments minus refunds: 400 paid and later refunded in full gives 0.
        var tahsil = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`alacak`),0) - COALESCE(SUM(CASE WHEN `tur` = 'iade' THEN `borc` ELSE 0 END),0) FROM `cari_hareket` WHERE `tahakkuk_id` = ? AND `tur` IN ('tahsilat','iade')", id), 2);
        var kalan = Yuvarla(t.Ondalik("genel_toplam") - tahsil, 2);
        var degisen = new Kayit { ["tahsil_edilen"] = tahsil, ["kalan"] = kalan };
        // Remaining at or below 0.009 gives odendi, any collection gives kismi_odendi, none gives
        // onayli; 400 paid on 1000 gives kismi_odendi with 600 remaining.
        if (Onayli.Contains(t.Metin("durum"))) degisen["durum"] = kalan <= 0.009m ? "odendi" : (tahsil > 0.009m ? "kismi_odendi" : "onayli");
        app.Db.Guncelle("tahakkuk", degisen, id);
    }
    /// <summary>
    /// The row given in haric is left out of the sums.
    /// </summary>
    public static decimal Bakiye(Uygulama app, long sakinId, string hesap, long haric = 0)
    {
        var s = app.Db.Satir("SELECT COALESCE(SUM(`borc`),0) AS `b`, COALESCE(SUM(`alacak`),0) AS `a` FROM `cari_hareket` WHERE `sakin_id` = ? AND `hesap` = ? AND `id` <> ?", sakinId, hesap, haric);
        var borc = s?.Ondalik("b") ?? 0m; var alacak = s?.Ondalik("a") ?? 0m;
        // bakim_cari returns what is owed (debits minus credits); the other accounts return what
        // is held (credits minus debits).
        return Yuvarla(hesap == "bakim_cari" ? borc - alacak : alacak - borc, 2);
    }
    /// <summary>
    /// Maps each type to its account and side; the duzeltme types have no fixed account and use the
    /// row's own.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Hesap, string Taraf)> CariTur = new Dictionary<string, (string, string)>
    {
        ["tahsilat"] = ("bakim_cari", "alacak"), ["tahakkuk"] = ("bakim_cari", "borc"), ["iade"] = ("bakim_cari", "borc"),
        ["emanet_yatirma"] = ("emanet_para", "alacak"), ["emanet_harcama"] = ("emanet_para", "borc"), ["emanet_iade"] = ("emanet_para", "borc"),
        ["depozito_alindi"] = ("depozito", "alacak"), ["depozito_iade"] = ("depozito", "borc"),
        ["duzeltme_borc"] = (null!, "borc"), ["duzeltme_alacak"] = (null!, "alacak"),
    };
    public static Kayit CariOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // Saved entries are locked on type, account, amount, resident and tahakkuk; other fields
        // can still change, and the checks below are skipped.
        if (eski is not null)
        { foreach (var a in new[] { "tur", "hesap", "tutar", "sakin_id", "tahakkuk_id" }) if (!AyniDeger(eski[a], h[a])) throw new Hata("Cari hareketin türü, hesabı, tutarı ve sakini değiştirilemez; hatayı düzeltme kaydıyla giderin."); return h; }
        var tur = h.MetinVeyaNull("tur") ?? "tahsilat";
        // An unknown type gets no fixed account and posts as borc.
        var (hesap, taraf) = CariTur.TryGetValue(tur, out var x) ? x : (null, "borc");
        // Without a fixed account the row's hesap is kept, or bakim_cari when empty.
        h["hesap"] = hesap ?? (h.Bos("hesap") ? "bakim_cari" : h.Metin("hesap"));
        // Negative input becomes positive; direction comes only from the side, so -50 is stored as
        // 50.
        var tutar = Yuvarla(Math.Abs(h.Ondalik("tutar")), 2);
        if (tutar <= 0) throw new Hata("Tutar girin.");
        h["tutar"] = tutar; h["borc"] = taraf == "borc" ? tutar : 0m; h["alacak"] = taraf == "alacak" ? tutar : 0m;
        var sakin = h.Tam("sakin_id"); var hesabi = h.Metin("hesap");
        // Only a bakim_cari entry tied to a tahakkuk may have no resident.
        if (sakin == 0 && (hesabi != "bakim_cari" || h.Bos("tahakkuk_id"))) throw new Hata("Sakin seçin (sakinsiz kayıt yalnızca hak edişe bağlı bakanlık tahsilatında olur).");
        if (hesabi is "emanet_para" or "depozito" && taraf == "borc")
        {
            var mevcut = Bakiye(app, sakin, hesabi);
            // Outflows may not take held balances below zero: balance 100 allows 100 but rejects
            // 100.01.
            if (mevcut - tutar < -0.005m) throw new Hata((hesabi == "emanet_para" ? "Emanet para" : "Depozito") + $" bakiyesi yetersiz: bakiye {Tr.ParaBicim(mevcut)}, işlem {Tr.ParaBicim(tutar)}. Bakiye eksiye düşemez.");
        }
        var esik = app.SektorAyarOndalik("emanet_tanik_esik", 500);
        // At or above the threshold, 500 by default, a spend needs both the person doing it and a
        // witness.
        if (tur == "emanet_harcama" && tutar >= esik && (h.Bos("islem_yapan_id") || h.Bos("tanik_id"))) throw new Hata(Tr.ParaBicim(esik) + " ve üzeri emanet harcamasında işlemi yapan ve tanık personel zorunludur.");
        if (tur == "emanet_harcama" && tutar >= esik && h.Tam("islem_yapan_id") == h.Tam("tanik_id")) throw new Hata("Tanık personel, işlemi yapandan farklı olmalı.");
        if (tur == "emanet_harcama" && tutar >= esik && M(h["fis_dosya"]).Length == 0 && M(h["aciklama"]).Length == 0) throw new Hata("Fiş görüntüsü ekleyin ya da açıklama yazın.");
        // An unlinked payment is tied to the resident's approved tahakkuk with the earliest due
        // date.
        if (tur == "tahsilat" && h.Bos("tahakkuk_id") && sakin != 0)
            if (app.Listele("tahakkuk", new Kosul { ["sakin_id"] = sakin, ["durum"] = new[] { "onayli", "kismi_odendi" } }, "vade_tarihi ASC, id ASC", 1).FirstOrDefault() is { } oAcik) h["tahakkuk_id"] = oAcik.Id;
        // tahakkuka bağlı harekette yakın, tahakkukun muhatabından gelir
        if (!h.Bos("tahakkuk_id") && h.Bos("yakin_id"))
        {
            var t = app.Bul("tahakkuk", h.Tam("tahakkuk_id"));
            // The relative comes from the tahakkuk's recipient, or stays null.
            h["yakin_id"] = t is not null && !t.Bos("muhatap_yakin_id") ? t.Tam("muhatap_yakin_id") : null;
        }
        return h;
    }
    /// <summary>
    /// Any linked entry other than the posting itself refreshes the tahakkuk's totals.
    /// </summary>
    public static void CariSonra(Kayit h, Kayit? eski, Uygulama app)
    { if (!h.Bos("tahakkuk_id") && h.Metin("tur") != "tahakkuk") TahakkukTahsilatYenile(app, h.Tam("tahakkuk_id")); }
    public static string BelgeDurum(Kayit b)
    {
        // Without an end date, a mandatory document with neither number nor file is eksik;
        // everything else is gecerli.
        if (b.Bos("gecerlilik_bitis")) return b.Bool("zorunlu") && M(b["belge_no"]).Length == 0 && M(b["dosya"]).Length == 0 ? "eksik" : "gecerli";
        var kalan = GunFark(Tr.Bugun(), b["gecerlilik_bitis"]);
        // A negative day count means expired, 0 to 30 days means approaching.
        return kalan < 0 ? "suresi_doldu" : kalan <= 30 ? "yaklasan" : "gecerli";
    }
    public static Kayit BelgeOnce(Kayit b, Kayit? eski, Uygulama app)
    {
        var tur = b.MetinVeyaNull("sahip_turu") ?? "kurum";
        if (tur == "sakin" && b.Bos("sakin_id")) throw new Hata("Sakin belgesinde sakini seçin.");
        if (tur == "personel" && b.Bos("personel_id")) throw new Hata("Personel belgesinde personeli seçin.");
        // Owner ids of other owner types are cleared, so a document has only one owner.
        if (tur != "sakin") b["sakin_id"] = null;
        if (tur != "personel") b["personel_id"] = null;
        var sahip = tur == "sakin" ? app.GorunumAdi("sakin", b.Tam("sakin_id")) : tur == "personel" ? app.GorunumAdi("personel", b.Tam("personel_id")) : "Kurum";
        // The title combines the document type's display name and the owner name.
        b["baslik"] = app.Goster("belge_takip", "belge_turu", b.Metin("belge_turu")) + " — " + sahip;
        return b;
    }
    /// <summary>Aynı (belge türü, sahip) belgeleri geçerlilik bitişine (tarihsiz belgede düzenleme tarihine) göre sıralanır; en güncel belge yenilendi=0, eskiler 1.</summary>
    public static void BelgeSonra(Kayit b, Kayit? eski, Uygulama app)
    {
        // Documents with an end date sort by it; the rest by their issue date.
        string Anahtar(Kayit x) => !x.Bos("gecerlilik_bitis") ? x.Metin("gecerlilik_bitis") : x.Metin("duzenleme_tarihi");
        // Groups documents of the same type and owner, newest key first, higher id first on ties.
        var liste = app.Listele("belge_takip", new Kosul { ["belge_turu"] = b.Metin("belge_turu"), ["sahip_turu"] = b.Metin("sahip_turu"), ["sakin_id"] = b.Bos("sakin_id") ? null : b.Tam("sakin_id"), ["personel_id"] = b.Bos("personel_id") ? null : b.Tam("personel_id") }, "id ASC")
            .OrderByDescending(Anahtar, StringComparer.Ordinal).ThenByDescending(x => x.Id).ToList();
        // Every row in the group is rewritten on each save, and only the first keeps yenilendi =
        // 0.
        for (var i = 0; i < liste.Count; i++) app.Db.Sorgu("UPDATE `belge_takip` SET `yenilendi` = ? WHERE `id` = ?", i != 0 ? 1 : 0, liste[i].Id);
    }

    // ---- Takip listesi ve denetim ----
    static TakipHedefi YeniDegerlendirme(long sid, string olcek, string neden) =>
        new("yeni", "degerlendirme", 0, new Dictionary<string, object?> { ["sakin_id"] = sid, ["olcek"] = olcek, ["neden"] = neden });
    /// <summary>
    /// Builds the follow-up list from fourteen checks; priority 1 is most urgent, and the final
    /// sort keeps insertion order within a priority.
    /// </summary>
    public static List<TakipOgesi> TakipListesi(Uygulama app)
    {
        var liste = new List<TakipOgesi>();
        var simdi = Saat.Simdi;
        var bugun = Tr.Bugun();
        // The position interval is at least one hour.
        var pozisyonSaat = Math.Max(1m, app.SektorAyarOndalik("pozisyon_saat", 2));
        void ekle(int oncelik, string konu, long? sakin, string metin, TakipHedefi hedef, string? wa = null, string? waEtiket = null) =>
            liste.Add(new TakipOgesi(oncelik, konu, sakin, metin, hedef, wa, waEtiket));
        // Present residents by id, used to drop items of residents who are no longer inside.
        var kurumda = app.Listele("sakin", new Kosul { ["durum"] = Kurumda }, "ad_soyad ASC").ToDictionary(s => s.Id);
        // 1) Gecikmiş ilaç dozları
        var gecikme = Zaman(simdi.AddMinutes(-app.SektorAyarTam("ilac_kacirma_dk", 120)));
        // Planned doses older than the miss limit but from today count as late, grouped per
        // resident.
        foreach (var kayit in app.Db.Satirlar("SELECT `sakin_id`, COUNT(*) AS `adet`, MIN(`planlanan_zaman`) AS `ilk` FROM `ilac_uygulama` WHERE `durum` = 'planli' AND `planlanan_zaman` < ? AND `planlanan_zaman` >= ? GROUP BY `sakin_id`", gecikme, bugun + " 00:00:00"))
            ekle(1, "İlaç", kayit.Tam("sakin_id"), kayit.Tam("adet") + " doz gecikti (ilk planlanan " + SaatKismi(kayit["ilk"]) + ")", new TakipHedefi("sayfa", "ilac-turu", 0, new Dictionary<string, object?> { ["dilim"] = "tum" }));
        // 2) Son 12 saatteki kritik bakım kayıtları
        foreach (var t in app.Listele("bakim_kaydi", new Kosul { ["uyari_seviyesi"] = "kritik", ["zaman >="] = Zaman(simdi.AddHours(-12)) }, "zaman DESC", 30))
            ekle(1, "Vital", t.Tam("sakin_id"), "Kritik değer: " + t.Metin("uyari_metni") + " (" + SaatKismi(t["zaman"]) + ")", new TakipHedefi("goster", "bakim_kaydi", t.Id));
        // 3) Süresi içinde aileye bildirilmeyen olaylar
        var aileSaat = app.SektorAyarTam("aile_bildirim_saat", 2);
        foreach (var o in app.Listele("olay_kaydi", new Kosul { { "aileye_bildirim_zamani", null }, { "tur !=", "sikayet" }, { "olay_zamani >=", ":-30gun" }, "`sakin_id` IS NOT NULL" }, "olay_zamani ASC"))
        {
            var zaman = ZamanCoz(o["olay_zamani"]);
            // Events not notified to the family within aileSaat hours are listed.
            if (zaman.AddHours(aileSaat) < simdi) ekle(1, "Olay", o.Tam("sakin_id"), o.Metin("olay_no") + " (" + app.Goster("olay_kaydi", "tur", o.Metin("tur")) + ") aileye bildirilmedi — " + aileSaat + " saatlik süre geçti", new TakipHedefi("goster", "olay_kaydi", o.Id));
        }
        // 4) İl müdürlüğüne yapılmamış ayrılış / vefat bildirimleri
        foreach (var y in app.Listele("devam_hareket", new Kosul { { "tur", new[] { "ayrilis", "vefat" } }, { "bakanliga_bildirim_tarihi", null }, "`bildirim_son_tarih` IS NOT NULL" }, "bildirim_son_tarih ASC"))
            ekle(string.CompareOrdinal(y.Metin("bildirim_son_tarih"), bugun) < 0 ? 1 : 2, "Bildirim", y.Tam("sakin_id"), "İl müdürlüğüne " + (y.Metin("tur") == "vefat" ? "vefat" : "ayrılış") + " bildirimi (son gün " + Tr.TarihBicim(y["bildirim_son_tarih"]) + ")", new TakipHedefi("duzenle", "devam_hareket", y.Id));
        // 5) Son 14 günde düşme sonrası Morse yeniden değerlendirmesi
        foreach (var o in app.Listele("olay_kaydi", new Kosul { { "tur", "dusme" }, { "olay_zamani >=", ":-14gun" }, "`sakin_id` IS NOT NULL" }, "olay_zamani ASC"))
        {
            var sid = o.Tam("sakin_id");
            // A fall is open until a Morse assessment dated on or after the fall day exists.
            if (!kurumda.ContainsKey(sid) || app.Say("degerlendirme", new Kosul { ["sakin_id"] = sid, ["olcek"] = "morse", ["tarih >="] = Gun(o["olay_zamani"]) }) != 0) continue;
            // düşmeden 1 gün sonra vadesi geçmiş sayılır
            var vadeZamani = ZamanCoz(o["olay_zamani"]).AddDays(1);
            // One day after the fall the item rises to priority 1.
            ekle(vadeZamani < simdi ? 1 : 2, "Değerlendirme", sid, "Düşme sonrası Morse yeniden değerlendirmesi (son: " + vadeZamani.ToString("dd.MM.yyyy HH:mm", Inv) + ")", YeniDegerlendirme(sid, "morse", "olay_sonrasi"));
        }
        // 6) Hastane dönüşünde Morse + Braden
        foreach (var h in app.Listele("devam_hareket", new Kosul { ["tur"] = "hastane", ["bitis >="] = ":-14gun", ["bitis <="] = bugun }, "bitis ASC"))
        {
            var sid = h.Tam("sakin_id"); var bitis = Gun(h["bitis"]);
            // A hospital return is open until a Morse or Braden assessment dated on or after it
            // exists.
            if (!kurumda.ContainsKey(sid) || app.Say("degerlendirme", new Kosul { ["sakin_id"] = sid, ["olcek"] = new[] { "morse", "braden" }, ["tarih >="] = bitis }) != 0) continue;
            // From the day after the return the item is priority 1.
            ekle(GunFark(bitis, bugun) >= 1 ? 1 : 2, "Değerlendirme", sid, "Hastane dönüşü (" + Tr.TarihBicim(bitis) + ") Morse ve Braden yeniden değerlendirmesi", YeniDegerlendirme(sid, "braden", "hastane_donusu"));
        }
        // 7) Vadesi geçen / önümüzdeki 3 gün içinde dolan periyodik değerlendirmeler
        foreach (var d in app.Listele("degerlendirme", new Kosul { ["guncel"] = 1, ["sonraki_tarih <="] = ":+3gun" }, "sonraki_tarih ASC"))
        {
            var sid = d.Tam("sakin_id");
            if (!kurumda.ContainsKey(sid)) continue;
            // Overdue assessments get priority 2, those due within three days priority 3.
            var geciken = string.CompareOrdinal(d.Metin("sonraki_tarih"), bugun) < 0;
            ekle(geciken ? 2 : 3, "Değerlendirme", sid, app.Goster("degerlendirme", "olcek", d.Metin("olcek")) + (geciken ? " tekrarı gecikti (" : " tekrarı yaklaşıyor (") + Tr.TarihBicim(d["sonraki_tarih"]) + ")", YeniDegerlendirme(sid, d.Metin("olcek"), "periyodik"));
        }
        // 8) Kabul değerlendirmesi eksikleri — süresi geçerse öncelik yükselir
        var @var = YapilanOlcekler(app);
        var kabulGun = app.SektorAyarTam("kabul_degerlendirme_gun", 3);
        foreach (var (sid, s) in kurumda)
        {
            // Scales never recorded for the resident are listed in TemelOlcek order.
            var eksik = TemelOlcek.Where(o => !@var.TryGetValue(sid, out var kume) || !kume.Contains(o)).ToList();
            if (eksik.Count == 0) continue;
            // No admission date, or more than kabulGun days since admission, raises the priority.
            var gecti = s.Bos("kabul_tarihi") || GunFark(s["kabul_tarihi"], bugun) > kabulGun;
            ekle(gecti ? 2 : 3, "Değerlendirme", sid, "Kabul değerlendirmesi eksik: " + string.Join(", ", eksik.Select(o => Olcek(o)!.Ad)), YeniDegerlendirme(sid, eksik[0], "kabul"));
        }
        // 9) Pozisyon takibindeki sakinlerde geciken pozisyon değişimi
        foreach (var (sid, s) in kurumda)
        {
            // Only aktif residents with position tracking are checked; leave and hospital are
            // skipped.
            if (!s.Bool("pozisyon_takibi") || s.Metin("durum") != "aktif") continue;
            var son = app.Db.DegerMetin("SELECT MAX(`zaman`) FROM `bakim_kaydi` WHERE `sakin_id` = ? AND `tur` = 'pozisyon'", sid);
            // No record, or a last change older than the interval, makes the change late.
            if (!string.IsNullOrEmpty(son) && ZamanCoz(son).AddHours((double)pozisyonSaat) >= simdi) continue;
            ekle(2, "Bakım", sid, "Pozisyon değişimi gecikti (son: " + (string.IsNullOrEmpty(son) ? "kayıt yok" : Tr.TarihSaatBicim(son)) + ", hedef " + Tr.SayiKisa(pozisyonSaat) + " saatte bir)", new TakipHedefi("sayfa", "bakim-turu"));
        }
        // 10) Günlük sıvı hedefinin altındaysa (14:00'ten sonra)
        if (simdi.Hour >= 14)
        {
            var hedef = app.SektorAyarTam("min_sivi_ml", 1500);
            foreach (var (sid, s) in kurumda)
            {
                if (!s.Bool("sivi_takibi") || s.Metin("durum") != "aktif") continue;
                var toplam = app.Db.DegerTam("SELECT COALESCE(SUM(`sivi_ml`),0) FROM `bakim_kaydi` WHERE `sakin_id` = ? AND `tur` = 'sivi_alim' AND `zaman` >= ?", sid, bugun + " 00:00:00");
                // The item appears below 60% of the target: 1500 ml gives 900 ml.
                if (toplam < hedef * 0.6m) ekle(3, "Bakım", sid, $"Sıvı alımı geride: bugün {toplam} / {hedef} ml", new TakipHedefi("sayfa", "bakim-turu"));
            }
        }
        // 11) Kilo kaybı / beslenme riski — son 30 gündeki kilo uyarıları
        foreach (var t in app.Listele("bakim_kaydi", new Kosul { ["tur"] = "kilo", ["uyari_seviyesi"] = new[] { "uyari", "kritik" }, ["zaman >="] = ":-30gun" }, "zaman DESC"))
            if (kurumda.ContainsKey(t.Tam("sakin_id"))) ekle(3, "Beslenme", t.Tam("sakin_id"), t.Metin("uyari_metni"), YeniDegerlendirme(t.Tam("sakin_id"), "mna_sf", "durum_degisikligi"));
        // 12) İlaç stokları azalmış (kalan gün eşikte ya da altında)
        foreach (var o in app.Listele("ilac_order", new Kosul { ["durum"] = "aktif", ["kalan_gun <="] = app.SektorAyarTam("ilac_uyari_gun", 7) }, "kalan_gun ASC"))
        {
            var sid = o.Tam("sakin_id"); if (!kurumda.TryGetValue(sid, out var s)) continue;
            string? wa = null;
            // A message link is offered only when the family supplies the drug and a primary
            // relative has a phone.
            if (o.Metin("stok_kaynagi") == "aile_getirir" && BirincilYakin(app, sid) is { } yakin && M(yakin["telefon"]).Length > 0)
                wa = Wa(yakin["telefon"], "Sayın " + yakin.Metin("ad_soyad") + ", " + s.Metin("ad_soyad") + " için " + o.Metin("ilac_adi") + " ilacının yaklaşık " + o.Tam("kalan_gun") + " günlük stoğu kaldı. Uygun olduğunuzda getirmenizi rica ederiz. " + app.Ayar("firma_adi", ""));
            // Two days of stock or less gives priority 2, otherwise 3.
            ekle(o.Tam("kalan_gun") <= 2 ? 2 : 3, "İlaç stoku", sid, o.Metin("ilac_adi") + ": yaklaşık " + o.Tam("kalan_gun") + " günlük stok (" + app.Goster("ilac_order", "stok_kaynagi", o.Metin("stok_kaynagi")) + ")", new TakipHedefi("goster", "ilac_order", o.Id), wa, wa is null ? null : "İlaç getirin (WhatsApp)");
        }
        // 13) PRN etki değerlendirmesi bekleyen dozlar
        foreach (var u in app.Db.Satirlar("SELECT u.`id`, u.`sakin_id`, u.`uygulama_zamani`, o.`ilac_adi` FROM `ilac_uygulama` u JOIN `ilac_order` o ON o.`id` = u.`order_id` WHERE o.`siklik` = 'prn' AND u.`durum` IN ('verildi','gec_verildi') AND u.`prn_etki` IS NULL AND u.`uygulama_zamani` >= ? AND u.`uygulama_zamani` <= ?", Zaman(simdi.AddDays(-1)), Zaman(simdi.AddHours(-1))))
            ekle(3, "İlaç", u.Tam("sakin_id"), "PRN etki değerlendirmesi bekliyor: " + u.Metin("ilac_adi") + " (" + SaatKismi(u["uygulama_zamani"]) + ")", new TakipHedefi("duzenle", "ilac_uygulama", u.Tam("id")));
        // 14) Dönüşü geçmiş açık hareketler (planlanan dönüş tarihi geçti, bitiş kaydı yok)
        foreach (var h in app.Listele("devam_hareket", new Kosul { ["tur"] = new[] { "izin", "hastane" }, ["bitis"] = null, ["planlanan_donus <"] = bugun }, "planlanan_donus ASC"))
            ekle(3, "Devam", h.Tam("sakin_id"), "Planlanan dönüş geçti (" + Tr.TarihBicim(h["planlanan_donus"]) + "); dönüşü ya da uzatmayı kaydedin", new TakipHedefi("duzenle", "devam_hareket", h.Id));
        // Sorts by priority and then by the original position, so items keep their check order
        // within a priority.
        return liste.Select((x, i) => (Oge: x, Sira: i)).OrderBy(x => x.Oge.Oncelik).ThenBy(x => x.Sira).Select(x => x.Oge).ToList();
    }
    /// <summary>
    /// Returns HH:mm from a "yyyy-MM-dd HH:mm..." value, or empty for shorter text.
    /// </summary>
    public static string SaatKismi(object? zaman) { var s = Cevir.Metin(zaman); return s.Length >= 16 ? s.Substring(11, 5) : string.Empty; }
    static Dictionary<long, HashSet<string>> YapilanOlcekler(Uygulama app)
    {
        var sonuc = new Dictionary<long, HashSet<string>>();
        // Counts any assessment ever recorded, whether current or not.
        foreach (var d in app.Db.Satirlar("SELECT DISTINCT `sakin_id`, `olcek` FROM `degerlendirme`"))
        {
            var sid = d.Tam("sakin_id");
            if (!sonuc.TryGetValue(sid, out var kume)) sonuc[sid] = kume = new HashSet<string>(StringComparer.Ordinal);
            kume.Add(d.Metin("olcek"));
        }
        return sonuc;
    }
    public static List<DenetimMaddesi> DenetimMaddeleri(Uygulama app)
    {
        var sonuc = new List<DenetimMaddesi>();
        var bugun = Tr.Bugun();
        var kurumda = app.Listele("sakin", new Kosul { ["durum"] = Kurumda }, "ad_soyad ASC");
        // 1) Kapasite — yatılı kapasite (ruhsat_kapasitesi_yatili)
        var yatiliKap = app.SektorAyarTam("ruhsat_kapasitesi_yatili", 40);
        var yatiliDolu = kurumda.Count(s => HizmetYatili(s["hizmet_turu"]));
        // A capacity of zero or below always passes.
        sonuc.Add(new DenetimMaddesi("Ruhsat kapasitesi aşılmamış", 10, yatiliKap <= 0 || yatiliDolu <= yatiliKap, $"Yatılı {yatiliDolu} / {yatiliKap}"));
        // 2) Kurum belgeleri
        var eksikBelge = app.Listele("belge_takip", new Kosul { ["sahip_turu"] = "kurum", ["yenilendi"] = 0 }).Where(b => BelgeDurum(b) is "suresi_doldu" or "eksik").Select(b => app.Goster("belge_takip", "belge_turu", b.Metin("belge_turu"))).ToList();
        // Only the latest document of each kind (yenilendi = 0) is judged.
        sonuc.Add(new DenetimMaddesi("Kurum belgeleri geçerli", 15, eksikBelge.Count == 0, eksikBelge.Count > 0 ? "Süresi dolan / eksik: " + string.Join(", ", eksikBelge) : "Tümü geçerli"));
        // 3) Son 6 ayda tahliye tatbikatı
        var sonTatbikat = app.Db.DegerMetin("SELECT MAX(`duzenleme_tarihi`) FROM `belge_takip` WHERE `belge_turu` = 'tahliye_tatbikati'");
        // Passes when the latest drill is within the last 183 days.
        sonuc.Add(new DenetimMaddesi("Son 6 ayda tahliye tatbikatı yapılmış", 8, !string.IsNullOrEmpty(sonTatbikat) && string.CompareOrdinal(sonTatbikat, Ekle(bugun, -183)) >= 0, !string.IsNullOrEmpty(sonTatbikat) ? "Son tatbikat: " + Tr.TarihBicim(sonTatbikat) : "Kayıt yok"));
        // 4) Sakinlerin sağlık raporu
        var raporsuz = kurumda.Where(s => app.Db.DegerTam("SELECT COUNT(*) FROM `belge_takip` WHERE `sakin_id` = ? AND `belge_turu` = 'sakin_saglik_raporu' AND (`gecerlilik_bitis` IS NULL OR `gecerlilik_bitis` >= ?)", s.Id, bugun) == 0).Select(s => s.Metin("ad_soyad")).ToList();
        sonuc.Add(new DenetimMaddesi("Aktif sakinlerin sağlık raporu geçerli", 12, raporsuz.Count == 0, raporsuz.Count > 0 ? "Eksik / süresi dolan: " + string.Join(", ", raporsuz) : "Tümü geçerli"));
        // 5) Bakanlık karar no ve engelli raporu
        var bakanlikEksik = new List<string>();
        foreach (var s in kurumda)
            if (Bakanlik.Contains(s.Metin("odeme_kaynagi")))
            {
                // Reuses the billing calculation from the start of the month up to today and flags
                // errors or report warnings.
                var h = HakedisSatir(app, s, Tr.AyBasi(), bugun);
                if (h.Hatalar.Count > 0 || h.Uyarilar.Any(u => u.Contains("rapor", StringComparison.Ordinal))) bakanlikEksik.Add(s.Metin("ad_soyad"));
            }
        sonuc.Add(new DenetimMaddesi("Bakanlık ödemeli sakinlerde karar no ve geçerli engelli raporu", 10, bakanlikEksik.Count == 0, bakanlikEksik.Count > 0 ? "Eksik: " + string.Join(", ", bakanlikEksik) : "Tamam"));
        // 6) Kabul değerlendirmeleri
        var @var = YapilanOlcekler(app);
        // Residents missing any baseline scale are listed.
        var olculeriEksik = kurumda.Where(s => TemelOlcek.Any(o => !@var.TryGetValue(s.Id, out var k) || !k.Contains(o))).Select(s => s.Metin("ad_soyad")).ToList();
        sonuc.Add(new DenetimMaddesi("Her sakinde Barthel, Morse, Braden ve MNA-SF yapılmış", 8, olculeriEksik.Count == 0, olculeriEksik.Count > 0 ? "Eksik: " + string.Join(", ", olculeriEksik) : "Tamam"));
        // 7) Vadesi geçmiş değerlendirme
        var gecikenDeg = app.Say("degerlendirme", new Kosul { ["guncel"] = 1, ["sonraki_tarih <"] = bugun });
        sonuc.Add(new DenetimMaddesi("Vadesi geçmiş değerlendirme yok", 8, gecikenDeg == 0, gecikenDeg > 0 ? gecikenDeg + " değerlendirmenin tekrar tarihi geçti" : "Yok"));
        // 8) 7 günden eski açık olaylar
        var acikOlay = app.Say("olay_kaydi", new Kosul { ["durum !="] = "kapandi", ["olay_zamani <"] = ":-7gun" });
        sonuc.Add(new DenetimMaddesi("7 günden eski açık olay yok", 7, acikOlay == 0, acikOlay > 0 ? acikOlay + " olay açık" : "Yok"));
        // 9) İlaç kayıt uyumu (son 30 gün)
        var kayit = app.Db.Satir("SELECT COUNT(*) AS `toplam`, SUM(CASE WHEN `durum` = 'atlandi' THEN 1 ELSE 0 END) AS `atlanan` FROM `ilac_uygulama` WHERE `planlanan_zaman` >= ? AND `planlanan_zaman` < ? AND `durum` NOT IN ('iptal','izinde_hastanede','planli')", ZamanFark(-30 * 86400), Tr.Simdi());
        // Compliance is recorded doses over all closed doses of the last 30 days: 200 doses with 6
        // skipped give 97.0, which passes; no doses count as 100.
        var toplam = kayit?.Tam("toplam") ?? 0; var uyum = toplam > 0 ? Yuvarla((decimal)(toplam - (kayit?.Tam("atlanan") ?? 0)) / toplam * 100, 1) : 100m;
        sonuc.Add(new DenetimMaddesi("Son 30 günde doz kayıt uyumu ≥ %95", 10, uyum >= 95, "Kayıtlı doz oranı %" + Tr.SayiKisa(uyum, 1) + $" ({toplam} doz)"));
        // 10) KVKK aydınlatma kaydı
        var kvkkEksik = kurumda.Where(s => !s.Bool("kvkk_aydinlatma")).Select(s => s.Metin("ad_soyad")).ToList();
        sonuc.Add(new DenetimMaddesi("Tüm sakinlerde KVKK aydınlatma kaydı var", 5, kvkkEksik.Count == 0, kvkkEksik.Count > 0 ? "Eksik: " + string.Join(", ", kvkkEksik) : "Tamam"));
        // 11) Bakım ve sağlık personelinin sağlık raporu
        var personelEksik = app.Listele("personel", new Kosul { ["aktif"] = 1, ["kadro_grubu"] = new[] { "saglik", "bakim" } }, "ad_soyad ASC").Where(p => app.Db.DegerTam("SELECT COUNT(*) FROM `belge_takip` WHERE `personel_id` = ? AND `belge_turu` = 'personel_saglik_raporu' AND (`gecerlilik_bitis` IS NULL OR `gecerlilik_bitis` >= ?)", p.Id, bugun) == 0).Select(p => p.Metin("ad_soyad")).ToList();
        sonuc.Add(new DenetimMaddesi("Bakım ve sağlık personelinin sağlık raporu geçerli", 7, personelEksik.Count == 0, personelEksik.Count > 0 ? "Eksik / süresi dolan: " + string.Join(", ", personelEksik) : "Tamam"));
        // Each item carries a weight, a pass flag and a detail text.
        return sonuc;
    }
}
