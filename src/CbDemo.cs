/*
 * Fills the application with a self-consistent demo nursing home: user accounts, staff, beds,
 * residents, relatives, documents, assessment scores, stays and leaves, medication orders and
 * doses, care notes, incidents, and billing with payments. Each stage saves records through
 * app.Kaydet and keeps the returned ids in dictionaries keyed by name or short key, and later
 * stages look those ids up. The stages must therefore run in this order, for example beds before
 * residents and orders before dose slots. Every date is an offset from Saat.Bugun or Saat.Simdi,
 * so the data stays current on every run, and Demo supplies the random choices.
 */
using System.Globalization;
using System.Text;
using CY.Veri;
using static BrameLor.Cb;

namespace BrameLor;

/// <summary>Huzurevi demo verisini yükler: personel, yatak, sakin, yakın, belge, ilaç, bakım, olay ve cari kayıtları.</summary>
public static class CbDemo
{
    /// <summary>
    /// Used for every date and number format so the text is the same on any machine culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Returns the date n days from Saat.Bugun as yyyy-MM-dd. For example, n = -2 gives the day
    /// before yesterday. The fixed-width format means these strings sort correctly with
    /// CompareOrdinal, and later code relies on that.
    /// </summary>
    internal static string GunTarihi(int n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Thin wrapper so local functions and the PRN helper format timestamps the same way Cb does.
    /// </summary>
    internal static string ZamanMetni(DateTime t) => Zaman(t);
    /// <summary>
    /// Copies each key of sag into sol only when sol lacks it, so values already in sol always win.
    /// It changes sol in place and returns it, and a null sag returns sol unchanged. For example,
    /// if sol has birincil_iletisim = 0 and sag has 1, the result keeps 0.
    /// </summary>
    private static Kayit Birlesim(Kayit sol, Kayit? sag)
    {
        if (sag == null) return sol;
        foreach (var kv in sag) if (!sol.ContainsKey(kv.Key)) sol[kv.Key] = kv.Value;
        return sol;
    }

    /// <summary>
    /// One resident definition. Kabul may be null: such a resident gets no admission movement,
    /// documents, assessments or billing. Ucret is 0 for residents with no monthly fee. Seviye must
    /// be 1–5 because it is used as a key into the ability table further down.
    /// </summary>
    private sealed record SakinTanim(string Ad, string Cins, int Yas, string Hizmet, string? Engel, string Yatak,
        string Kabul, string Odeme, decimal Ucret, string Mob, string Alerji, string Kronik, string Diyet, int Seviye);

    /// <summary>
    /// Runs every seeding stage in a fixed order. Later stages read ids collected earlier (kul,
    /// per, yatak, sk, yk, order) and will throw KeyNotFoundException if an earlier stage did not
    /// produce the key.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // kurum bilgisi
        app.AyarYaz("firma_adi", "Çınaraltı Huzurevi ve Bakım Merkezi");

        // Save options shared by almost every Kaydet call. The dose records further down use a
        // separate option set.
        var s = KaydetSecenek.SessizSecenek;
        // Today as a string. Later code compares it with CompareOrdinal against GunTarihi values
        // to keep payment dates from falling after today.
        string bugunTarih = Tr.Bugun();
        // First day of the current month. If today is the 17th, AddDays(1 - 17) moves back 16 days
        // to the 1st.
        DateTime ilkAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day);
        // First days of this month, last month and two months ago, as yyyy-MM-dd. They anchor the
        // leaves, the billing period and the payment dates.
        string BuAy = ilkAy.ToString("yyyy-MM-dd", Inv);
        string GcAy = ilkAy.AddMonths(-1).ToString("yyyy-MM-dd", Inv);
        string OAy = ilkAy.AddMonths(-2).ToString("yyyy-MM-dd", Inv);
        // One timestamp for the whole run, so every "hours ago" value counts back from the same
        // instant.
        DateTime simdi = Saat.Simdi;
        // Day number gun within the month that starts at ayBas. It passes gun - 1 so that gun 1
        // lands on ayBas itself.
        string AyGun(string ayBas, int gun) => Ekle(ayBas, gun - 1);

        // kişiler
        var kul = new Dictionary<string, long>();
        // Creates the four login accounts and maps each role to its user id. The personnel rows
        // below link to these through kullanici_id.
        foreach (var (ad, mail, rol) in new[]
        {
            ("Elif Kaya", "hemsire@demo.local", "hemsire"), ("Murat Demir", "bakim@demo.local", "bakim"),
            ("Zeynep Arslan", "sosyal@demo.local", "sosyal"), ("Hakan Çelik", "muhasebe@demo.local", "muhasebe"),
        })
            kul[rol] = app.KullaniciOlustur(ad, mail, "Demo1234", rol);

        // Maps each staff full name to its saved personnel id. Everything later that needs a
        // recorder, approver or handler looks it up here by exact name.
        var per = new Dictionary<string, long>();
        // Tuple fields after name, role and group: iz and cz are the medication and double-check
        // permission flags (1 or 0), then the PIN, then the optional user id. A null user id means
        // the staff member has no login account.
        foreach (var (sad, gorev, kadro, iz, cz, pin, hesap) in new (string, string, string, int, int, string, long?)[]
        {
            ("Ayten Yurt", "sorumlu_mudur", "idari", 0, 0, "1000", null!),
            ("Elif Kaya", "hemsire", "saglik", 1, 1, "1111", kul["hemsire"]),
            ("Serkan Aydın", "hemsire", "saglik", 1, 1, "2222", null!),
            ("Murat Demir", "bakim_personeli", "bakim", 1, 0, "3333", kul["bakim"]),
            ("Fatma Şahin", "yasli_bakim_teknikeri", "bakim", 1, 1, "4444", null!),
            ("Gülsüm Koç", "bakim_personeli", "bakim", 0, 0, "5555", null!),
            ("Ramazan Öztürk", "bakim_personeli", "bakim", 1, 0, "6666", null!),
            ("Zeynep Arslan", "sosyal_calismaci", "meslek_elemani", 0, 0, "7777", kul["sosyal"]),
            ("Burak Yıldız", "fizyoterapist", "meslek_elemani", 0, 0, "8888", null!),
            ("Dr. Ahmet Erdem", "hekim", "saglik", 1, 1, "9999", null!),
        })
            per[sad] = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = sad, ["tckn"] = Demo.Tckn(), ["gorev"] = gorev, ["kadro_grubu"] = kadro,
                ["calisma_tipi"] = gorev == "hekim" ? "sozlesmeli_hekim" : "tam_zamanli",
                ["telefon"] = Demo.Telefon(), ["eposta"] = Demo.Eposta(sad),
                ["ise_giris"] = GunTarihi(-(int)Demo.Sayi(150, 2600)),
                ["ilac_verme_yetkisi"] = iz, ["cift_onay_yetkisi"] = cz, ["pin_yeni"] = pin,
                ["kullanici_id"] = hesap, ["aktif"] = 1,
            }, null, null, s);

        // yataklar: A blok kadın (106 karma), B blok erkek, C blok engelli
        var yatak = new Dictionary<string, long>();
        // Adds adet beds for one room, keyed "block-room-index" such as "A-101-2". A room with one
        // bed is typed "tek" and any other count "iki". An empty feature string is stored as null,
        // and the key must match a SakinTanim.Yatak value exactly.
        void YatakEkle(string blok, string oda, int adet, string cins, string grup, decimal fark = 0, string ozellik = "", string durum = "bos")
        {
            for (int i = 1; i <= adet; i++)
                yatak[$"{blok}-{oda}-{i}"] = app.Kaydet("yatak", new Kayit
                {
                    ["blok"] = blok, ["oda_no"] = oda, ["yatak_no"] = i.ToString(Inv),
                    ["oda_tipi"] = adet == 1 ? "tek" : "iki", ["cinsiyet"] = cins, ["hizmet"] = "yatili",
                    ["grup"] = grup, ["ucret_farki"] = fark, ["ozellikler"] = ozellik.Length > 0 ? ozellik : null,
                    ["durum"] = durum, ["ruhsatta_kayitli"] = 1,
                }, null, null, s);
        }
        // Single-bed rooms carry a price difference, and the last two rows are the disability
        // block. Room B-205 is saved with status "bakimda" and no features, so no resident is
        // assigned to it.
        YatakEkle("A", "106", 1, "kadin", "karma", 4000, "ici_banyo,cagri_zili");
        YatakEkle("A", "101", 2, "kadin", "yasli", 0, "hasta_yatagi,cagri_zili");
        YatakEkle("A", "102", 2, "kadin", "yasli", 0, "hasta_yatagi,havali_yatak,oksijen_hatti,cagri_zili");
        YatakEkle("A", "103", 2, "kadin", "yasli", 0, "cagri_zili");
        YatakEkle("A", "104", 1, "kadin", "yasli", 6000, "ici_banyo,cagri_zili");
        YatakEkle("A", "105", 1, "kadin", "yasli", 8000, "ici_banyo,balkon,cagri_zili");
        YatakEkle("B", "201", 2, "erkek", "yasli", 0, "cagri_zili");
        YatakEkle("B", "202", 2, "erkek", "yasli", 0, "hasta_yatagi,havali_yatak,cagri_zili");
        YatakEkle("B", "203", 2, "erkek", "yasli", 0, "cagri_zili");
        YatakEkle("B", "204", 1, "erkek", "yasli", 6000, "ici_banyo,cagri_zili");
        YatakEkle("B", "205", 1, "erkek", "yasli", 0, "", "bakimda");
        YatakEkle("C", "301", 2, "kadin", "engelli_bedensel", 0, "hasta_yatagi,engelli_wc");
        YatakEkle("C", "302", 2, "erkek", "engelli_zihinsel", 0, "engelli_wc");

        // sakinler
        var sakinler = new List<(string Anah, SakinTanim T)>
        {
            ("hatice", new SakinTanim("Hatice Yılmaz", "kadin", 84, "yatili_yasli", null, "A-101-1", GunTarihi(-420), "ozel_aile", 62000, "yurutec", "Penisilin", "demans_alzheimer,hipertansiyon", "yumusak", 4)),
            ("emine", new SakinTanim("Emine Çelik", "kadin", 79, "yatili_yasli", null, "A-101-2", GunTarihi(-300), "ozel_aile", 58000, "baston", "Metamizol", "diyabet,hipertansiyon", "diyabetik", 3)),
            ("ayse", new SakinTanim("Ayşe Kara", "kadin", 91, "yatili_yasli", null, "A-102-1", GunTarihi(-200), "ozel_aile", 72000, "yataga_bagimli", "", "inme_sekeli,kalp_yetmezligi", "pure", 5)),
            ("fatma", new SakinTanim("Fatma Doğan", "kadin", 76, "yatili_yasli", null, "A-102-2", GunTarihi(-150), "ozel_aile", 55000, "bagimsiz", "", "hipertansiyon", "tuzsuz", 1)),
            ("zehra", new SakinTanim("Zehra Aksoy", "kadin", 88, "yatili_yasli", null, "A-103-1", GunTarihi(-95), "ozel_aile", 60000, "yurutec", "Sülfonamid", "koah_astim,kalp_yetmezligi", "tuzsuz", 3)),
            ("naciye", new SakinTanim("Naciye Polat", "kadin", 82, "yatili_yasli", null, "A-104-1", AyGun(GcAy, 11), "ozel_aile", 64000, "tekerlekli_sandalye", "", "demans_alzheimer", "normal", 4)),
            ("meryem", new SakinTanim("Meryem Güneş", "kadin", 86, "yatili_yasli", null, "A-105-1", GunTarihi(-520), "ozel_aile", 66000, "baston", "Çilek", "hipertansiyon,diyabet", "diyabetik", 2)),
            ("saadet", new SakinTanim("Saadet Uçar", "kadin", 80, "yatili_yasli", null, "A-103-2", null!, "ozel_aile", 60000, "yurutec", "", "parkinson", "normal", 3)),
            ("mehmet", new SakinTanim("Mehmet Öztürk", "erkek", 81, "yatili_yasli", null, "B-201-1", GunTarihi(-380), "ozel_aile", 58000, "baston", "Sülfonamid, Çilek", "hipertansiyon", "tuzsuz", 3)),
            ("alirza", new SakinTanim("Ali Rıza Şen", "erkek", 87, "yatili_yasli", null, "B-201-2", GunTarihi(-260), "ozel_aile", 62000, "yurutec", "", "parkinson", "yumusak", 4)),
            ("huseyin", new SakinTanim("Hüseyin Kılıç", "erkek", 78, "yatili_yasli", null, "B-202-1", GunTarihi(-180), "ozel_aile", 55000, "baston", "", "hipertansiyon", "normal", 2)),
            ("ibrahim", new SakinTanim("İbrahim Ateş", "erkek", 93, "yatili_yasli", null, "B-202-2", GunTarihi(-120), "ozel_aile", 70000, "yataga_bagimli", "", "demans_alzheimer,bobrek_yetmezligi", "peg_sonda", 5)),
            ("osman", new SakinTanim("Osman Yavuz", "erkek", 80, "yatili_yasli", null, "B-204-1", GunTarihi(-330), "ozel_aile", 64000, "bagimsiz", "", "diyabet", "diyabetik", 2)),
            ("sevgi", new SakinTanim("Sevgi Ekinci", "kadin", 34, "yatili_engelli", "bedensel", "C-301-1", GunTarihi(-700), "bakanlik", 0, "tekerlekli_sandalye", "", "serebral_palsi,epilepsi", "yumusak", 4)),
            ("gamze", new SakinTanim("Gamze Tekin", "kadin", 41, "yatili_engelli", "bedensel", "C-301-2", GunTarihi(-400), "bakanlik", 0, "tekerlekli_sandalye", "", "epilepsi", "normal", 3)),
            ("emre", new SakinTanim("Emre Bulut", "erkek", 29, "yatili_engelli", "otizm", "C-302-1", GunTarihi(-900), "bakanlik", 0, "bagimsiz", "", "psikiyatrik", "normal", 2)),
            ("kadir", new SakinTanim("Kadir Er", "erkek", 37, "yatili_engelli", "zihinsel", "C-302-2", GunTarihi(-60), "karma", 12000, "bagimsiz", "", "epilepsi", "normal", 2)),
        };
        // Lookup by resident key, used when building medication orders to read the admission date.
        var tanimlar = sakinler.ToDictionary(x => x.Anah, x => x.T);
        // Residents with a court-appointed guardian. Membership sets kisitli_mi, and it adds a
        // guardian decision document.
        string[] vasisi = { "sevgi", "emre" };

        // sk maps resident key to saved id. seviyeler keeps the dependency level for generating
        // assessment answers and body weight.
        var sk = new Dictionary<string, long>();
        var seviyeler = new Dictionary<string, int>();
        // Saves each resident in list order. The yatak lookup inside throws if a definition names
        // a bed key that YatakEkle never created.
        foreach (var (anah, t) in sakinler)
        {
            // The birth date is today minus Yas years minus another 10–340 days, so the computed
            // age stays equal to Yas. Disability fields are filled only when Engel is set. Fee,
            // fee validity and deposit are null when Ucret is 0.
            long sid = app.Kaydet("sakin", new Kayit
            {
                ["ad_soyad"] = t.Ad, ["tckn"] = Demo.Tckn(), ["cinsiyet"] = t.Cins,
                ["dogum_tarihi"] = Saat.Bugun.AddYears(-t.Yas).AddDays(-Demo.Sayi(10, 340)).ToString("yyyy-MM-dd", Inv),
                ["hizmet_turu"] = t.Hizmet, ["engel_grubu"] = t.Engel,
                ["engel_orani"] = t.Engel != null ? Demo.Sec(new long[] { 70, 80, 90, 96 }) : null,
                ["agir_engelli"] = t.Engel != null && (anah == "sevgi" || anah == "gamze") ? 1 : 0,
                ["yatak_id"] = yatak[t.Yatak], ["kan_grubu"] = Demo.Sec("0p", "ap", "bp", "abp", "an", "0n"),
                ["mobilite"] = t.Mob, ["diyet"] = t.Diyet, ["alerjiler"] = t.Alerji.Length > 0 ? t.Alerji : null,
                ["kronik_hastaliklar"] = t.Kronik,
                ["spo2_alt_esik"] = anah == "zehra" ? 88 : null,
                ["sivi_takibi"] = anah == "ayse" || anah == "ibrahim" ? 1 : 0,
                ["sorumlu_hekim"] = "Dr. Ahmet Erdem",
                ["tercih_hastane"] = Demo.Sec("Bursa Şehir Hastanesi", "Uludağ Üniversitesi Hastanesi", "Çekirge Devlet Hastanesi"),
                ["odeme_kaynagi"] = t.Odeme, ["aylik_ucret"] = t.Ucret != 0 ? t.Ucret : null,
                ["ucret_gecerlilik"] = t.Ucret != 0 ? (anah == "meryem" ? GunTarihi(18) : GunTarihi((int)Demo.Sayi(40, 300))) : null,
                ["depozito"] = t.Ucret != 0 ? (int?)30000 : null,
                ["bakanlik_karar_no"] = Bakanlik.Contains(t.Odeme) && anah != "kadir"
                    ? $"BÜK-{2020 + Demo.Sayi(0, 5)}/{Demo.Sayi(100, 999)}" : null,
                ["bakanlik_karar_tarihi"] = Bakanlik.Contains(t.Odeme) ? t.Kabul : null,
                ["kisitli_mi"] = Array.IndexOf(vasisi, anah) >= 0 ? 1 : 0,
                ["kvkk_aydinlatma"] = anah == "kadir" ? 0 : 1, ["kvkk_acik_riza"] = anah == "kadir" ? 0 : 1,
                ["foto_paylasim_izni"] = Demo.Olasilik(60) ? 1 : 0,
                ["riza_tarihi"] = t.Kabul,
                ["ozel_notlar"] = Demo.Sec("Sabah çayını şekersiz içer.", "Akşamları torunlarıyla görüntülü konuşmak ister.",
                    "Gece lambası açık uyur.", "Namaz vakitlerinde rahatsız edilmemeyi ister.", "Radyo dinlemeyi sever."),
            }, null, null, s);
            // Only residents with an admission date get an admission movement, which starts on
            // that date.
            if (t.Kabul != null)
                app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sid, ["tur"] = "kabul", ["baslangic"] = t.Kabul,
                    ["aciklama"] = "Kabul; kabul belgeleri kontrol listesi tamamlandı.", ["ilaclar_teslim"] = 1 }, null, null, s);
            // Stored after the save so the later stages can look up the id and the level by the
            // same key.
            sk[anah] = sid; seviyeler[anah] = t.Seviye;
        }

        // vasiler ve yakınlar
        string[] sirketIsimleri = { "Ahmet", "Mustafa", "Ayşe", "Fatma", "Selim", "Zeynep", "Ali", "Elif", "Hasan",
            "Esra", "Burak", "Selin", "Cem", "Derya", "Kemal", "Gül", "Serap", "Volkan" };
        var yk = new Dictionary<string, long>();
        // Saves a relative with every contact and visibility flag set to 1. The caller's ek record
        // goes first into Birlesim, so any key it sets overrides the default. For example, ek {
        // fatura_muhatabi = 0 } saves a relative who is not the billing contact.
        long YakinEkle(long sid, string ad, string yakinlik, Kayit? ek = null) =>
            app.Kaydet("yakin", Birlesim(ek ?? new Kayit(), new Kayit
            {
                ["ad_soyad"] = ad, ["sakin_id"] = sid, ["yakinlik"] = yakinlik, ["telefon"] = Demo.Telefon(),
                ["eposta"] = Demo.Eposta(ad), ["tckn"] = Demo.Tckn(), ["adres"] = Demo.Adres("Bursa"),
                ["birincil_iletisim"] = 1, ["fatura_muhatabi"] = 1, ["olay_bildirimi_al"] = 1, ["saglik_ozeti_gorebilir"] = 1,
                ["fatura_gorebilir"] = 1, ["foto_gorebilir"] = 1, ["aktif"] = 1,
            }), null, null, s);
        // Gives every resident a primary relative stored in yk, plus extra relatives in some
        // cases, then points the resident's billing contact at the primary one.
        foreach (var (anah, t) in sakinler)
        {
            // Surname is the text after the last space. For "Ali Rıza Şen" that is "Şen". A name
            // with no space gives LastIndexOf -1, +1 = 0, so the whole name is used.
            string soyad = t.Ad[(t.Ad.LastIndexOf(' ') + 1)..];
            // Drops first names that the resident's own name starts with. A resident named "Ali …"
            // never gets a relative also called "Ali".
            var isimler = sirketIsimleri.Where(a => !t.Ad.StartsWith(a + " ", StringComparison.Ordinal)).ToList();
            // Only the guardian is stored in yk. The sibling added next gets no billing or
            // health-summary rights and is not referenced later.
            if (anah == "sevgi")
            {
                yk[anah] = YakinEkle(sk[anah], "Nuran Ekinci", "vasi",
                    new Kayit { ["vasi_karar_no"] = "2019/245 E.", ["vasi_mahkeme"] = "Bursa 3. Sulh Hukuk Mahkemesi",
                                ["vasi_karar_tarihi"] = GunTarihi(-2200), ["vasi_gozden_gecirme"] = GunTarihi(21) });
                YakinEkle(sk[anah], "Okan Ekinci", "kardes", new Kayit { ["birincil_iletisim"] = 0, ["fatura_muhatabi"] = 0,
                    ["saglik_ozeti_gorebilir"] = 0, ["fatura_gorebilir"] = 0 });
            }
            else if (anah == "emre")
                yk[anah] = YakinEkle(sk[anah], "Halil Bulut", "vasi",
                    new Kayit { ["vasi_karar_no"] = "2017/1182 E.", ["vasi_mahkeme"] = "Bursa 1. Sulh Hukuk Mahkemesi",
                                ["vasi_karar_tarihi"] = GunTarihi(-3000), ["vasi_gozden_gecirme"] = GunTarihi(150) });
            else if (anah == "gamze" || anah == "kadir")
                yk[anah] = YakinEkle(sk[anah], Demo.Sec(isimler) + " " + soyad, anah == "kadir" ? "anne_baba" : "kardes");
            else
            {
                // With a probability of 55, a second relative is added with billing rights removed
                // and photo access chosen at random. It is not stored in yk.
                yk[anah] = YakinEkle(sk[anah], Demo.Sec(isimler) + " " + soyad, "cocuk");
                if (Demo.Olasilik(55))
                    YakinEkle(sk[anah], Demo.Sec(isimler) + " " + soyad, Demo.Sec("cocuk", "torun", "yegen"),
                        new Kayit { ["birincil_iletisim"] = 0, ["fatura_muhatabi"] = 0, ["fatura_gorebilir"] = 0,
                                    ["foto_gorebilir"] = Demo.Olasilik(50) ? 1 : 0 });
            }
            // Writes the primary relative's id straight into the resident row through app.Db. It
            // has to run after that relative exists.
            app.Db.Guncelle("sakin", new Kayit { ["fatura_muhatabi_id"] = yk[anah] }, sk[anah]);
        }
        // An extra relative for the "huseyin" resident with every permission off and
        // ziyaret_yasakli set, along with its stated reason.
        YakinEkle(sk["huseyin"], "Rıfat Kılıç", "diger_akraba", new Kayit { ["birincil_iletisim"] = 0, ["fatura_muhatabi"] = 0,
            ["olay_bildirimi_al"] = 0, ["saglik_ozeti_gorebilir"] = 0, ["fatura_gorebilir"] = 0, ["foto_gorebilir"] = 0,
            ["ziyaret_yasakli"] = 1, ["yasak_gerekce"] = "Aile içi anlaşmazlık nedeniyle vasi ve aile talebiyle ziyaret kısıtı (yazılı talep dosyada)." });

        // kurum belgeleri ve denetimleri
        void BelgeEkle(Kayit v)
        {
            // Documents count as mandatory unless the caller already set zorunlu.
            if (!v.ContainsKey("zorunlu")) v["zorunlu"] = 1;
            app.Kaydet("belge_takip", v, null, null, s);
        }
        // Each tuple holds the document type, number, issuer, issue offset in days and optional
        // expiry offset in days. A null expiry means no end date. Two rows of the same type model
        // an expired certificate followed by its renewal. The lift inspection expired five days
        // ago.
        foreach (var (tur, no, duzenleyen, duzenleme, bitis) in new (string, string, string, int, int?)[]
        {
            ("kurum_acilis_izni", "ASHB-16-2018/044", "Bursa Aile ve Sosyal Hizmetler İl Müdürlüğü", -2600, null),
            ("isyeri_ruhsati", "NLF-2018-3321", "Nilüfer Belediyesi", -2580, null),
            ("yangin_uygunluk", "BİT-2025-118", "Bursa İtfaiye Daire Başkanlığı", -330, 400),
            ("yangin_tupu_kontrol", "YT-2024-77", "Uludağ Yangın Söndürme Ltd.", -705, -340),
            ("yangin_tupu_kontrol", "YT-2025-91", "Uludağ Yangın Söndürme Ltd.", -340, 25),
            ("tahliye_tatbikati", "TT-2025-02", "Kurum İSG kurulu", -150, 30),
            ("zorunlu_sigorta", "ZS-449120", "Anadolu Sigorta", -245, 120),
            ("asansor_kontrol", "AS-2025-15", "TSE onaylı muayene kuruluşu", -370, -5),
            ("ilaclama", "İL-0915", "Bursa Çevre İlaçlama", -30, 60),
            ("su_deposu_temizlik", "SD-2025-08", "Hijyen Teknik", -90, 90),
            ("jenerator_bakim", "JB-552", "Enerji Servis", -160, 200),
            ("kvkk_verbis", "VERBİS-88213", "KVK Kurumu", -1200, null!),
            ("il_mudurlugu_denetimi", "DNT-2025-031", "İl müdürlüğü denetim ekibi", -200, null!),
        })
        {
            // Only the evacuation drill gets a participant count and description. All other rows
            // leave those fields null.
            BelgeEkle(new Kayit { ["sahip_turu"] = "kurum", ["belge_turu"] = tur, ["belge_no"] = no, ["duzenleyen"] = duzenleyen,
                ["duzenleme_tarihi"] = GunTarihi(duzenleme), ["gecerlilik_bitis"] = bitis is int z ? GunTarihi(z) : null,
                ["katilimci_sayisi"] = tur == "tahliye_tatbikati" ? 24 : null,
                ["aciklama"] = tur == "tahliye_tatbikati" ? "Gece senaryolu tahliye tatbikatı; yatağa bağımlı sakinler için tahliye kızağı kullanıldı." : null });
        }

        // sakin belgeleri
        var seviyeAnah = new Dictionary<string, int> { ["hatice"] = 12, ["zehra"] = 40, ["mehmet"] = -8 };
        // Only residents with an admission date get documents.
        foreach (var (anah, t) in sakinler.Where(x => x.T.Kabul != null))
        {
            // Health report expiry comes from fixed offsets for three keys: 12 and 40 days ahead,
            // and 8 days in the past for "mehmet". Everyone else gets 60–330 days ahead.
            BelgeEkle(new Kayit { ["sahip_turu"] = "sakin", ["sakin_id"] = sk[anah], ["belge_turu"] = "sakin_saglik_raporu",
                ["belge_no"] = "SR-" + Demo.Sayi(10000, 99999), ["duzenleyen"] = "Aile hekimi",
                ["duzenleme_tarihi"] = GunTarihi(-(int)Demo.Sayi(30, 200)),
                ["gecerlilik_bitis"] = GunTarihi(seviyeAnah.TryGetValue(anah, out int asi) ? asi : (int)Demo.Sayi(60, 330)) });
            // A service contract exists only for privately paying or mixed payers. Its number
            // embeds the first four characters of the admission date, which are the year.
            if (t.Odeme is "ozel_aile" or "karma")
                BelgeEkle(new Kayit { ["sahip_turu"] = "sakin", ["sakin_id"] = sk[anah], ["belge_turu"] = "hizmet_sozlesmesi",
                    ["belge_no"] = "HS-" + t.Kabul![..4] + "-" + Demo.Sayi(100, 999),
                    ["duzenleyen"] = "Kurum", ["duzenleme_tarihi"] = t.Kabul });
            // Residents whose service type is in the Engelli set get a disability health report
            // and a care-fee decision.
            if (Engelli.Contains(t.Hizmet))
            {
                // Report expiry is 45 days ahead for "gamze", 10 days ago for "kadir", and no
                // expiry for the rest.
                int? eskBit = anah == "gamze" ? 45 : anah == "kadir" ? -10 : null;
                BelgeEkle(new Kayit { ["sahip_turu"] = "sakin", ["sakin_id"] = sk[anah], ["belge_turu"] = "engelli_saglik_raporu",
                    ["belge_no"] = "ESKR-" + Demo.Sayi(100000, 999999),
                    ["duzenleyen"] = "Bursa Şehir Hastanesi Sağlık Kurulu", ["duzenleme_tarihi"] = GunTarihi(-(int)Demo.Sayi(400, 900)),
                    ["gecerlilik_bitis"] = eskBit is int z ? GunTarihi(z) : null });
                BelgeEkle(new Kayit { ["sahip_turu"] = "sakin", ["sakin_id"] = sk[anah], ["belge_turu"] = "bakim_ucreti_karari",
                    ["belge_no"] = "BÜK-" + Demo.Sayi(1000, 9999), ["duzenleyen"] = "Aile ve Sosyal Hizmetler İl Müdürlüğü",
                    ["duzenleme_tarihi"] = t.Kabul });
            }
            // The decision number matches the one saved on that resident's guardian record.
            if (vasisi.Contains(anah))
                BelgeEkle(new Kayit { ["sahip_turu"] = "sakin", ["sakin_id"] = sk[anah], ["belge_turu"] = "vasi_karari",
                    ["belge_no"] = anah == "sevgi" ? "2019/245 E." : "2017/1182 E.", ["duzenleyen"] = "Sulh Hukuk Mahkemesi",
                    ["duzenleme_tarihi"] = GunTarihi(-2200) });
        }

        // personel belgeleri
        foreach (var kp in per)
        {
            // Deconstructs the key-value pair into name and personnel id.
            var (adSoyad, PerId) = kp;
            // These three staff members get no health report or certificate.
            if (adSoyad == "Ayten Yurt" || adSoyad == "Zeynep Arslan" || adSoyad == "Burak Yıldız") continue;
            // Staff health report. One named staff member's report expired 3 days ago, and the
            // others expire 40–260 days ahead.
            BelgeEkle(new Kayit { ["sahip_turu"] = "personel", ["personel_id"] = PerId, ["belge_turu"] = "personel_saglik_raporu",
                ["belge_no"] = "PSR-" + Demo.Sayi(1000, 9999), ["duzenleyen"] = "OSGB işyeri hekimi",
                ["duzenleme_tarihi"] = GunTarihi(-(int)Demo.Sayi(100, 300)),
                ["gecerlilik_bitis"] = GunTarihi(adSoyad == "Gülsüm Koç" ? -3 : (int)Demo.Sayi(40, 260)) });
            // Care certificates go only to the four care-group staff.
            if (adSoyad == "Murat Demir" || adSoyad == "Fatma Şahin" || adSoyad == "Gülsüm Koç" || adSoyad == "Ramazan Öztürk")
                BelgeEkle(new Kayit { ["sahip_turu"] = "personel", ["personel_id"] = PerId, ["belge_turu"] = "sertifika",
                    ["belge_no"] = "MEB-HYB-" + Demo.Sayi(10000, 99999), ["duzenleyen"] = "Halk Eğitim Merkezi (Hasta ve Yaşlı Bakımı)",
                    ["duzenleme_tarihi"] = GunTarihi(-(int)Demo.Sayi(400, 2000)) });
        }
        // A single occupational-safety training record with 18 participants, expiring in 25 days.
        BelgeEkle(new Kayit { ["sahip_turu"] = "personel", ["personel_id"] = per["Ramazan Öztürk"], ["belge_turu"] = "isg_egitimi",
            ["belge_no"] = "İSG-2025-14", ["duzenleyen"] = "OSGB", ["duzenleme_tarihi"] = GunTarihi(-340), ["gecerlilik_bitis"] = GunTarihi(25),
            ["katilimci_sayisi"] = 18 });

        // değerlendirme ölçekleri (uzun kalanlarda önceki barthel de)
        var yetenek = new Dictionary<int, double> { [1] = 0.98, [2] = 0.85, [3] = 0.62, [4] = 0.38, [5] = 0.04 };
        // Builds item answers for a scale from the resident's level using the ability share oran
        // from yetenek. For "morse" the share is inverted (1 - oran), or fixed at 0.3 for level 5.
        // Each item picks option index min(son, floor(son × oran + zar/100)). With 4 options (son
        // = 3) at level 3, 3 × 0.62 = 1.86, so zar 0–13 gives index 1 and zar 14–99 gives index 2.
        Kayit OlcekCevap(string olcekAdi, int seviye)
        {
            // A level outside 1–5 throws here because yetenek has no such key.
            double oran = yetenek[seviye];
            if (olcekAdi == "morse") oran = seviye >= 5 ? 0.3 : 1 - oran;
            var cevap = new Kayit();
            foreach (var madde in Olcek(olcekAdi).Maddeler)
            {
                // Item3 is the item's list of options, and each option's Item1 is the value stored
                // under the item key Item1.
                int son = madde.Item3.Count - 1;
                long zar = Demo.Sayi(0, 99);
                cevap[madde.Item1] = madde.Item3[Math.Min(son, (int)Math.Floor(son * oran + zar / 100d))].Item1;
            }
            return cevap;
        }
        // Creates scored assessments for every base scale of each admitted resident. Long stays
        // also get an earlier Barthel result.
        foreach (var (anah, t) in sakinler)
        {
            // Skips residents without an admission date and also the "osman" resident.
            if (t.Kabul == null || anah == "osman") continue;
            // Approximate days since admission, never below 1. It caps how far back an assessment
            // may be dated.
            int yasGun = Math.Max(1, GunFark(t.Kabul, bugunTarih) - 1);
            foreach (var olcek in TemelOlcek)
            {
                // Periyot gives the scale's period. The random offset runs from 8 to period + 12
                // and is capped at yasGun.
                int per2 = Periyot[olcek];
                int offset = (int)Math.Min(yasGun, Demo.Sayi(8, per2 + 12));
                // For a long stay (yasGun > period + 30), an earlier Barthel is dated period + 25
                // days back and scored one level better, with a floor of 1. For example, with
                // period 90 and yasGun 200, it is dated 115 days ago.
                if (olcek == "barthel" && yasGun > per2 + 30)
                    app.Kaydet("degerlendirme", Birlesim(new Kayit { ["sakin_id"] = sk[anah], ["olcek"] = olcek,
                        ["tarih"] = GunTarihi(-Math.Min(yasGun, per2 + 25)), ["neden"] = "periyodik", ["degerlendiren_id"] = per["Elif Kaya"] },
                        OlcekCevap(olcek, Math.Max(1, seviyeler[anah] - 1))), null, null, s);

                // Only MNA-SF gets height and weight. Level 4–5 residents get the lower 46–60 kg
                // range.
                Kayit? ekstra = null;
                if (olcek == "mna_sf")
                {
                    long boy = Demo.Sayi(150, 178);
                    ekstra = new Kayit { ["boy_cm"] = boy,
                        ["kilo_kg"] = seviyeler[anah] >= 4 ? Demo.Sayi(46, 60) : Demo.Sayi(58, 82) };
                }
                // Base fields win over the extra fields, and both win over the scale answers. The
                // reason is "kabul" when the offset was capped at or near yasGun. For example,
                // with yasGun 60 any offset of 59 or more is a kabul assessment, and smaller
                // offsets are periodic.
                app.Kaydet("degerlendirme", Birlesim(Birlesim(new Kayit { ["sakin_id"] = sk[anah], ["olcek"] = olcek,
                    ["tarih"] = GunTarihi(-offset), ["neden"] = offset >= yasGun - 1 ? "kabul" : "periyodik",
                    ["degerlendiren_id"] = per[Demo.Sec("Elif Kaya", "Serkan Aydın")],
                    ["aciklama"] = olcek == "braden" && seviyeler[anah] >= 4 ? "Havalı yatak kullanılıyor; kemik çıkıntıları korumaya alındı." : null }, ekstra),
                    OlcekCevap(olcek, seviyeler[anah])), null, null, s);
            }
        }
        // sosyal çalışmacının uyguladığı MMSE ve GDS-15 (toplam puan girişi)
        app.Kaydet("degerlendirme", new Kayit { ["sakin_id"] = sk["hatice"], ["olcek"] = "mmse", ["tarih"] = GunTarihi(-40),
            ["neden"] = "periyodik", ["degerlendiren_id"] = per["Zeynep Arslan"], ["toplam_giris"] = 14,
            ["aciklama"] = "Sosyal çalışmacı görüşmesi sırasında uygulandı." }, null, null, s);
        // These social-worker tests store only a total score in toplam_giris, with no item
        // answers.
        app.Kaydet("degerlendirme", new Kayit { ["sakin_id"] = sk["naciye"], ["olcek"] = "mmse", ["tarih"] = GunTarihi(-15),
            ["neden"] = "periyodik", ["degerlendiren_id"] = per["Zeynep Arslan"], ["toplam_giris"] = 17,
            ["aciklama"] = "Sosyal çalışmacı görüşmesi sırasında uygulandı." }, null, null, s);
        app.Kaydet("degerlendirme", new Kayit { ["sakin_id"] = sk["meryem"], ["olcek"] = "gds15", ["tarih"] = GunTarihi(-60),
            ["neden"] = "periyodik", ["degerlendiren_id"] = per["Zeynep Arslan"], ["toplam_giris"] = 6,
            ["aciklama"] = "Sosyal çalışmacı görüşmesi sırasında uygulandı." }, null, null, s);
        app.Kaydet("degerlendirme", new Kayit { ["sakin_id"] = sk["huseyin"], ["olcek"] = "gds15", ["tarih"] = GunTarihi(-100),
            ["neden"] = "periyodik", ["degerlendiren_id"] = per["Zeynep Arslan"], ["toplam_giris"] = 3,
            ["aciklama"] = "Sosyal çalışmacı görüşmesi sırasında uygulandı." }, null, null, s);
        app.Kaydet("degerlendirme", new Kayit { ["sakin_id"] = sk["emine"], ["olcek"] = "mmse", ["tarih"] = GunTarihi(-200),
            ["neden"] = "periyodik", ["degerlendiren_id"] = per["Zeynep Arslan"], ["toplam_giris"] = 25,
            ["aciklama"] = "Sosyal çalışmacı görüşmesi sırasında uygulandı." }, null, null, s);

        // devam hareketleri: hastane yatışları, izinler, ayrılış
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sk["mehmet"], ["tur"] = "hastane", ["baslangic"] = GunTarihi(-62),
            ["bitis"] = GunTarihi(-57), ["hastane_adi"] = "Bursa Şehir Hastanesi", ["aciklama"] = "Pnömoni nedeniyle yatış." }, null, null, s);
        // A finished leave within last month: from day 3 back on day 21, with both planned and
        // actual return set.
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sk["meryem"], ["tur"] = "izin", ["baslangic"] = AyGun(GcAy, 3),
            ["planlanan_donus"] = AyGun(GcAy, 21), ["bitis"] = AyGun(GcAy, 21), ["teslim_alan_yakin_id"] = yk["meryem"],
            ["ilaclar_teslim"] = 1, ["aciklama"] = "Kızının yanında yaz izni." }, null, null, s);
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sk["gamze"], ["tur"] = "hastane", ["baslangic"] = AyGun(GcAy, 8),
            ["bitis"] = AyGun(GcAy, 12), ["hastane_adi"] = "Uludağ Üniversitesi Hastanesi", ["aciklama"] = "Nöbet kontrolü için yatış." }, null, null, s);
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sk["emre"], ["tur"] = "izin", ["baslangic"] = AyGun(GcAy, 14),
            ["planlanan_donus"] = AyGun(GcAy, 20), ["bitis"] = AyGun(GcAy, 20), ["teslim_alan_yakin_id"] = yk["emre"],
            ["ilaclar_teslim"] = 1, ["aciklama"] = "Bayram izni (vasi yanında)." }, null, null, s);
        // The departure on day 20 of last month. The deposit refund at the end is dated from this
        // same day.
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sk["osman"], ["tur"] = "ayrilis", ["baslangic"] = AyGun(GcAy, 20),
            ["ayrilis_nedeni"] = "aile_yanina", ["teslim_alan_yakin_id"] = yk["osman"], ["ilaclar_teslim"] = 1, ["emanet_teslim"] = 1,
            ["aciklama"] = "Oğlunun yanına taşındı; sözleşme karşılıklı sonlandırıldı." }, null, null, s);
        // An ongoing leave: it started 4 days ago with a planned return in 3 days and no bitis.
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sk["fatma"], ["tur"] = "izin", ["baslangic"] = GunTarihi(-4),
            ["planlanan_donus"] = GunTarihi(3), ["teslim_alan_yakin_id"] = yk["fatma"], ["ilaclar_teslim"] = 1,
            ["aciklama"] = "Torununun düğünü için aile yanında." }, null, null, s);
        // An ongoing hospital stay with only a planned return date.
        app.Kaydet("devam_hareket", new Kayit { ["sakin_id"] = sk["zehra"], ["tur"] = "hastane", ["baslangic"] = GunTarihi(-2),
            ["planlanan_donus"] = GunTarihi(2), ["hastane_adi"] = "Bursa Şehir Hastanesi",
            ["aciklama"] = "KOAH alevlenmesi; SpO2 düşüklüğü nedeniyle 112 ile sevk." }, null, null, s);

        // order'lar
        var ordRecords = new (string, string, string, string, decimal, string, string,
            (string, string, string, string, decimal, string, Kayit?))[]
        {
            ("hatice", "Memantin 10 mg", "memantin", "tablet", 10m, "mg", "oral",
                ("gunde_1", "09:00", "tok", "normal", 26m, "aile_getirir", null)),
            ("hatice", "Alprazolam 0,25 mg", "alprazolam", "tablet", 0.25m, "mg", "oral",
                ("gunde_1", "21:00", "farketmez", "yesil", 18m, "recete_sgk", null)),
            ("hatice", "Parasetamol 500 mg", "parasetamol", "tablet", 500m, "mg", "oral",
                ("prn", "", "tok", "normal", 20m, "kurum_eczane",
                    new Kayit{["prn_endikasyon"]="Ağrı ya da ateş 38 °C üzeri",["prn_max_24s"]=4,["prn_min_aralik_saat"]=6})),
            ("emine", "İnsülin glarjin 100 ü/ml", "insulin glarjin", "insulin", 18m, "unite", "sc",
                ("gunde_1", "22:00", "farketmez", "normal", 280m, "recete_sgk", new Kayit{["doz_adet"]=18})),
            ("emine", "Metformin 1000 mg", "metformin", "tablet", 1000m, "mg", "oral",
                ("gunde_2", "08:30;20:30", "tok", "normal", 9m, "aile_getirir", null)),
            ("emine", "Amlodipin 5 mg", "amlodipin", "tablet", 5m, "mg", "oral",
                ("gunde_1", "09:00", "farketmez", "normal", 40m, "aile_getirir", null)),
            ("ayse", "Fentanil transdermal flaster 12 mcg/saat", "fentanil", "flaster", 12m, "mcg", "topikal",
                ("gun_asiri", "10:00", "farketmez", "kirmizi", 6m, "recete_sgk", null)),
            ("ayse", "Enoksaparin 4000 IU", "enoksaparin", "enjeksiyon", 4000m, "unite", "sc",
                ("gunde_1", "18:00", "farketmez", "normal", 14m, "recete_sgk", null)),
            ("ayse", "Lansoprazol 30 mg", "lansoprazol", "kapsul", 30m, "mg", "peg_sonda",
                ("gunde_1", "07:00", "ac", "normal", 5m, "aile_getirir", null)),
            ("fatma", "Levotiroksin 50 mcg", "levotiroksin", "tablet", 50m, "mcg", "oral",
                ("gunde_1", "07:00", "ac", "normal", 45m, "aile_getirir", null)),
            ("fatma", "Atorvastatin 20 mg", "atorvastatin", "tablet", 20m, "mg", "oral",
                ("gunde_1", "21:00", "farketmez", "normal", 30m, "aile_getirir", null)),
            ("zehra", "Tiotropium inhaler 18 mcg", "tiotropium", "inhaler", 18m, "mcg", "inhalasyon",
                ("gunde_1", "09:00", "farketmez", "normal", 22m, "recete_sgk", null)),
            ("zehra", "Furosemid 40 mg", "furosemid", "tablet", 40m, "mg", "oral",
                ("gunde_1", "08:00", "farketmez", "normal", 28m, "aile_getirir", null)),
            ("naciye", "Donepezil 10 mg", "donepezil", "tablet", 10m, "mg", "oral",
                ("gunde_1", "21:00", "farketmez", "normal", 24m, "aile_getirir", null)),
            ("naciye", "Asetilsalisilik asit 100 mg", "asetilsalisilik asit", "tablet", 100m, "mg", "oral",
                ("gunde_1", "13:00", "tok", "normal", 50m, "kurum_eczane", null)),
            ("meryem", "Ramipril 5 mg", "ramipril", "tablet", 5m, "mg", "oral",
                ("gunde_1", "09:00", "farketmez", "normal", 6m, "aile_getirir", null)),
            ("meryem", "Sertralin 50 mg", "sertralin", "tablet", 50m, "mg", "oral",
                ("gunde_1", "09:00", "tok", "normal", 32m, "aile_getirir", null)),
            ("meryem", "D vitamini 50.000 IU", "kolekalsiferol", "kapsul", 50000m, "unite", "oral",
                ("haftalik", "10:00", "tok", "normal", 4m, "aile_getirir", new Kayit{["haftalik_gun"]="paz"})),
            ("mehmet", "Losartan 50 mg", "losartan", "tablet", 50m, "mg", "oral",
                ("gunde_1", "09:00", "farketmez", "normal", 3m, "aile_getirir", null)),
            ("mehmet", "Parasetamol 500 mg", "parasetamol", "tablet", 500m, "mg", "oral",
                ("prn", "", "tok", "normal", 16m, "kurum_eczane", new Kayit{["prn_endikasyon"]="Diz ağrısı",["prn_max_24s"]=3,["prn_min_aralik_saat"]=6})),
            ("alirza", "Levodopa/karbidopa 100/25 mg", "levodopa", "tablet", 1m, "adet", "oral",
                ("gunde_4", "06:00;10:00;14:00;18:00", "ac", "normal", 70m, "aile_getirir", null)),
            ("alirza", "Pramipeksol 0,25 mg", "pramipeksol", "tablet", 0.25m, "mg", "oral",
                ("gunde_3", "08:00;14:00;20:00", "farketmez", "normal", 40m, "aile_getirir", null)),
            ("huseyin", "Metoprolol 50 mg", "metoprolol", "tablet", 50m, "mg", "oral",
                ("gunde_2", "08:00;20:00", "tok", "normal", 34m, "aile_getirir", null)),
            ("huseyin", "Tamsulosin 0,4 mg", "tamsulosin", "kapsul", 0.4m, "mg", "oral",
                ("gunde_1", "21:00", "tok", "normal", 27m, "aile_getirir", null)),
            ("ibrahim", "Laktuloz şurup", "laktuloz", "surup", 15m, "ml", "peg_sonda",
                ("gunde_2", "09:00;21:00", "farketmez", "normal", 280m, "aile_getirir", new Kayit{["doz_adet"]=15})),
            ("ibrahim", "Parasetamol 500 mg", "parasetamol", "tablet", 500m, "mg", "peg_sonda",
                ("prn", "", "farketmez", "normal", 12m, "kurum_eczane", new Kayit{["prn_endikasyon"]="Ateş 38 °C üzeri",["prn_max_24s"]=4,["prn_min_aralik_saat"]=6})),
            ("sevgi", "Baklofen 10 mg", "baklofen", "tablet", 10m, "mg", "oral",
                ("gunde_3", "08:00;14:00;20:00", "tok", "normal", 60m, "recete_sgk", null)),
            ("sevgi", "Levetirasetam 500 mg", "levetirasetam", "tablet", 500m, "mg", "oral",
                ("gunde_2", "09:00;21:00", "farketmez", "normal", 52m, "recete_sgk", null)),
            ("gamze", "Valproik asit 500 mg", "valproik asit", "tablet", 500m, "mg", "oral",
                ("gunde_2", "09:00;21:00", "tok", "normal", 44m, "recete_sgk", null)),
            ("emre", "Risperidon 1 mg", "risperidon", "tablet", 1m, "mg", "oral",
                ("gunde_2", "09:00;21:00", "farketmez", "normal", 36m, "recete_sgk", null)),
            ("emre", "Lorazepam 1 mg", "lorazepam", "tablet", 1m, "mg", "oral",
                ("prn", "", "farketmez", "yesil", 10m, "recete_sgk", new Kayit{["prn_endikasyon"]="Ajitasyon (hekim talimatıyla)",["prn_max_24s"]=2,["prn_min_aralik_saat"]=8})),
            ("kadir", "Aripiprazol 10 mg", "aripiprazol", "tablet", 10m, "mg", "oral",
                ("gunde_1", "09:00", "farketmez", "normal", 25m, "recete_sgk", null)),
        };
        // Saved order ids in the same order as ordRecords. Later code picks orders by index (2,
        // 19, 22, 25, 30), so inserting or reordering rows shifts those targets.
        var order = new List<long>();
        // Each tuple holds resident key, name, active ingredient, form, dose, unit and route. rest
        // holds frequency, times, meal relation, prescription type, stock, stock source and
        // optional extra fields.
        foreach (var (anah, ad, etken, form, doz, birim, yol, rest) in ordRecords)
        {
            // Resident admission date. Every key used in ordRecords has one.
            string kabul = tanimlar[anah].Kabul;
            string rastgele = GunTarihi(-(int)Demo.Sayi(10, 90));
            // Takes the later of the admission date and a random date 10–90 days ago, so no order
            // starts before admission. The ordinal comparison works because both strings are
            // yyyy-MM-dd.
            string baslangic = string.CompareOrdinal(kabul, rastgele) >= 0 ? kabul : rastgele;
            // An empty times string is saved as null, which is the case for PRN orders.
            var kayit = new Kayit
            {
                ["sakin_id"] = sk[anah], ["ilac_adi"] = ad, ["etken_madde"] = etken, ["form"] = form,
                ["doz"] = doz, ["birim"] = birim, ["yol"] = yol, ["siklik"] = rest.Item1,
                ["saatler"] = rest.Item2.Length > 0 ? rest.Item2 : null, ["ac_tok"] = rest.Item3,
                ["recete_turu"] = rest.Item4, ["baslangic"] = baslangic, ["recete_eden"] = "Dr. Ahmet Erdem",
                ["recete_no"] = rest.Item4 == "normal" ? null : Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(ad + anah))).ToLowerInvariant()[..7].ToUpperInvariant(),
                ["recete_tarihi"] = baslangic, ["stok_miktar"] = rest.Item5, ["stok_kaynagi"] = rest.Item6, ["durum"] = "aktif",
            };
            // Extra fields such as PRN limits are added only where the base record lacks them.
            order.Add(app.Kaydet("ilac_order", Birlesim(kayit, rest.Item7), null, null, s));
        }
        // durdurulmuş order (metoprolol doz artışı)
        long eski = app.Kaydet("ilac_order", new Kayit { ["sakin_id"] = sk["huseyin"], ["ilac_adi"] = "Metoprolol 25 mg",
            ["etken_madde"] = "metoprolol", ["form"] = "tablet", ["doz"] = 25, ["birim"] = "mg", ["siklik"] = "gunde_2",
            ["saatler"] = "08:00;20:00", ["baslangic"] = GunTarihi(-170), ["durum"] = "durduruldu", ["durdurma_nedeni"] = "Doz artırıldı (hekim vizitinde).",
            ["stok_miktar"] = 0, ["stok_kaynagi"] = "aile_getirir" }, null, null, s);
        // Index 22 is the 50 mg metoprolol order. It is linked to the stopped 25 mg order as its
        // predecessor.
        app.Db.Guncelle("ilac_order", new Kayit { ["onceki_order_id"] = eski }, order[22]);

        // slotlar: evvelsi gün, dün, bugün
        foreach (int gun in new[] { -2, -1, 0 }) SlotUret(app, GunTarihi(gun), null, false);

        // ilaç uygulama kayıtları
        var onaylayanlar = new long[] { per["Elif Kaya"], per["Fatma Şahin"], per["Serkan Aydın"], per["Dr. Ahmet Erdem"] };
        // Unlike s, this option set also turns Denetim off. It is used for dose records only.
        var tamSessiz = new KaydetSecenek { Sessiz = true, Denetim = false };
        // Picks the recorder by the slot's hour. From 8 to 15 a three-name list is used in which
        // one name appears twice, so that person is picked two times in three. From 16 to 23 one
        // of two names is used, and from 0 to 7 always the same night nurse.
        long NobetPersoneli(int saat) => saat is >= 8 and < 16 ? Demo.Sec(per["Murat Demir"], per["Elif Kaya"], per["Murat Demir"])
            : saat is >= 16 and < 24 ? Demo.Sec(per["Ramazan Öztürk"], per["Fatma Şahin"]) : per["Serkan Aydın"];
        // Saves a given PRN dose saatOnce hours before now. orderIdx indexes the order list, so it
        // must point at a PRN row of ordRecords.
        void PrnUygula(int orderIdx, int saatOnce, string neden, string? etki, long kim, long? ikinci = null) =>
            app.Kaydet("ilac_uygulama", new Kayit
            { ["order_id"] = order[orderIdx], ["durum"] = "verildi", ["uygulama_zamani"] = ZamanMetni(simdi.AddHours(-saatOnce)),
              ["uygulayan_id"] = kim, ["ikinci_onaylayan_id"] = ikinci, ["prn_neden"] = neden, ["prn_etki"] = etki }, null, null, tamSessiz);

        // Planned slots from midnight two days ago up to 20 minutes before now, oldest first.
        // Slots closer to now stay planned.
        var yss = app.Listele("ilac_uygulama", new Kosul
        {
            ["durum"] = "planli", ["planlanan_zaman >="] = GunTarihi(-2) + " 00:00:00",
            ["planlanan_zaman <="] = ZamanMetni(simdi.AddMinutes(-20)),
        }, "planlanan_zaman ASC");
        string bugun = GunTarihi(0);
        foreach (var sl in yss)
        {
            // The slot's order, needed for the double-check flag and the form.
            var ord = app.Bul("ilac_order", sl.Tam("order_id"));
            DateTime SaatTam = ZamanCoz(sl["planlanan_zaman"]);
            // One roll, 1–100, decides the slot's outcome. The thresholds below are cumulative.
            long z = Demo.Sayi(1, 100);
            bool Blg = Gun(sl["planlanan_zaman"]) == bugun;
            // Rolls up to 12 on today's slots, or up to 3 on earlier ones, leave the slot
            // untouched as planned.
            if (z <= (Blg ? 12 : 3)) continue;     // atlanan slotlar (bugün daha çok)
            long kim = NobetPersoneli(SaatTam.Hour);
            Kayit kayit;
            // Only past days get refusals (roll up to 8) and asleep records (roll up to 10). From
            // 13 on today, or 11 on earlier days, the dose is given.
            if (z <= 8 && !Blg)
                kayit = new Kayit { ["uygulayan_id"] = kim, ["durum"] = "reddetti",
                    ["uygulama_zamani"] = ZamanMetni(SaatTam.AddMinutes(10)),
                    ["aciklama"] = "İlacı almayı reddetti; 30 dk sonra yeniden denendi, sorumlu hemşireye bildirildi." };
            else if (z <= 10 && !Blg)
                kayit = new Kayit { ["uygulayan_id"] = kim, ["durum"] = "uyuyordu",
                    ["uygulama_zamani"] = ZamanMetni(SaatTam.AddMinutes(5)) };
            else
            {
                kayit = new Kayit { ["uygulayan_id"] = kim, ["durum"] = "verildi" };
                // Rolls of 95 or more give a dose 70–110 minutes late. Otherwise the delay is −15
                // to +40 minutes.
                long gec = z >= 95 ? Demo.Sayi(70, 110) : Demo.Sayi(-15, 40);
                DateTime Res = SaatTam.AddMinutes(gec);
                // Clamps the time to one minute before now. For example, a 10:00 slot given 40
                // minutes late at 10:25 is saved as 10:24.
                if (Res > simdi.AddSeconds(-60)) Res = simdi.AddSeconds(-60);
                kayit["uygulama_zamani"] = ZamanMetni(Res);
                // Double-check orders take the first approver in the fixed list who is not the
                // person giving the dose.
                if (ord.Bool("cift_onay_gerekli"))
                    kayit["ikinci_onaylayan_id"] = onaylayanlar.First(p => p != kim);
                // Insulin doses also store a reading between 115 and 230.
                if (ord.Metin("form") == "insulin") kayit["olcum_degeri"] = Demo.Sayi(115, 230);
            }
            // Passing the slot id writes the outcome onto that existing slot instead of creating a
            // new record.
            app.Kaydet("ilac_uygulama", kayit, sl.Id, null, tamSessiz);
        }
        // PRN
        PrnUygula(2, 30, "Baş ağrısı, ağrı skoru 5/10", "etkili", per["Elif Kaya"]);
        PrnUygula(2, 22, "Diz ağrısı", "kismen", per["Ramazan Öztürk"]);
        // Index 19 is the "mehmet" PRN paracetamol and index 25 the "ibrahim" one.
        PrnUygula(19, 52, "Diz ağrısı, 6/10", "etkili", per["Murat Demir"]);
        PrnUygula(25, 14, "Ateş 38,3 °C", "etkili", per["Serkan Aydın"]);
        // Index 30 is the "emre" lorazepam PRN. It is saved with a second approver and no effect
        // value.
        PrnUygula(30, 3, "Ajitasyon, kendine zarar verme riski; hekime telefonla danışıldı", null!, per["Elif Kaya"], per["Fatma Şahin"]);

        // vital, kilo ve öğün kayıtları — aktif sakinler
        void BakimKaydet(Kayit v) => app.Kaydet("bakim_kaydi", v, null, null, s);
        // Reads the saved resident status, so only residents whose stored durum is "aktif" get
        // vitals, weights and meals.
        bool AktifMi(string anahtar) => app.Bul("sakin", sk[anahtar]).Metin("durum") == "aktif";
        // Keeps the definition order of residents and filters by the saved status.
        var aktif = sakinler.Select(x => x.Anah).Where(AktifMi).ToList();
        // These two residents also get a blood-sugar value with their vitals.
        string[] sekerOlcumu = { "emine", "meryem" };
        // For each active resident: a week of vitals, two weights and, later in the day, today's
        // breakfast.
        foreach (string anah in aktif)
        {
            // Offsets −6 to 0 give seven daily vital records.
            for (int gunFark = -6; gunFark <= 0; gunFark++)
            {
                // Today's vitals are 60–170 minutes before now, so they are never in the future.
                // Earlier days are at 09:05–09:50.
                string zaman = gunFark >= 0 ? ZamanMetni(simdi.AddMinutes(-Demo.Sayi(60, 170)))
                    : GunTarihi(gunFark) + " 09:" + Demo.Sayi(5, 50).ToString("00", Inv) + ":00";
                // Ranges are normal values, and the overrides below plant abnormal ones for the
                // demo.
                var v = new Kayit { ["sakin_id"] = sk[anah], ["zaman"] = zaman, ["tur"] = "vital",
                    ["sistolik"] = Demo.Sayi(112, 142), ["diastolik"] = Demo.Sayi(66, 86), ["nabiz"] = Demo.Sayi(64, 90),
                    ["ates"] = Demo.Ondalik(36.2M, 37.1M, 1), ["spo2"] = Demo.Sayi(94, 98),
                    ["kaydeden_id"] = per[Demo.Sec("Murat Demir", "Fatma Şahin", "Elif Kaya")] };
                if (sekerOlcumu.Contains(anah)) v["kan_sekeri"] = Demo.Sayi(110, 210);
                // Fixed abnormal values: high blood pressure yesterday, high sugar, fever with
                // fast pulse, and low SpO2 today. Each override replaces the random value just
                // set.
                if (anah == "mehmet" && gunFark == -1) { v["sistolik"] = 168; v["diastolik"] = 96; }
                if (anah == "emine" && gunFark == 0) v["kan_sekeri"] = 286;
                if (anah == "ibrahim" && gunFark == 0) { v["ates"] = 38.4M; v["nabiz"] = 104; }
                if (anah == "ayse" && gunFark == 0) v["spo2"] = 88;
                BakimKaydet(v);
            }
            // A fixed 58.0 kg start for one resident, paired with 54.6 two days ago, shows a 3.4
            // kg loss. The others change by −1.2 to +1.0 kg, rounded to one decimal.
            decimal ilkKilo = anah == "ibrahim" ? 58.0m : Demo.Sayi(52, 84);
            BakimKaydet(new Kayit { ["sakin_id"] = sk[anah], ["zaman"] = GunTarihi(-33) + " 07:30:00", ["tur"] = "kilo", ["kilo"] = ilkKilo,
                ["kaydeden_id"] = per["Fatma Şahin"] });
            // The second weight is 31 days after the first.
            BakimKaydet(new Kayit { ["sakin_id"] = sk[anah], ["zaman"] = GunTarihi(-2) + " 07:30:00", ["tur"] = "kilo",
                ["kilo"] = anah == "ibrahim" ? 54.6m : Yuvarla(ilkKilo + Demo.Ondalik(-1.2M, 1.0M, 1), 1),
                ["kaydeden_id"] = per["Fatma Şahin"] });
            // Breakfast is logged at 08:40 only from 09:00 on, so the record never lies in the
            // future.
            if (simdi.Hour >= 9)
                // bugünün kahvaltısı
                BakimKaydet(new Kayit { ["sakin_id"] = sk[anah], ["zaman"] = bugunTarih + " 08:40:00", ["tur"] = "ogun", ["ogun"] = "kahvalti",
                    ["yeme_orani"] = anah == "ibrahim" ? "peg" : Demo.Sec("tamami", "tamami", "yarisi", "az"),
                    ["kaydeden_id"] = per["Murat Demir"], ["aile_gorunur"] = 1 });
        }
        // pozisyon değişimi
        foreach (var (anah, saatlikGeridenKac) in new[] { ("ayse", 1), ("ibrahim", 3) })
        {
            // Five turns, two hours apart. The first is 1 hour ago for one resident and 3 hours
            // ago for the other, so the second resident shows a longer gap.
            string[] pozlar = { "sag_yan", "sirt", "sol_yan", "sirt", "sag_yan" };
            // Odd turns are logged by one care worker and even turns by another.
            for (int i = 0; i < 5; i++)
                BakimKaydet(new Kayit { ["sakin_id"] = sk[anah], ["zaman"] = ZamanMetni(simdi.AddHours(-(saatlikGeridenKac + i * 2))), ["tur"] = "pozisyon",
                    ["pozisyon"] = pozlar[i], ["kaydeden_id"] = per[i % 2 == 1 ? "Gülsüm Koç" : "Murat Demir"] });
        }
        // sıvı alımı — su
        foreach (int h in new[] { 3, 5, 7 })
            if (simdi.Hour >= h + 1)
                BakimKaydet(new Kayit { ["sakin_id"] = sk["ayse"], ["zaman"] = ZamanMetni(simdi.AddHours(-h)), ["tur"] = "sivi_alim", ["sivi_ml"] = 200, ["kaydeden_id"] = per["Murat Demir"] });
        // yara bakım — ayse evre 2
        BakimKaydet(new Kayit { ["sakin_id"] = sk["ayse"], ["zaman"] = GunTarihi(-5) + " 10:15:00", ["tur"] = "yara_bakim", ["yara_bolge"] = "Sakrum",
            ["yara_evre"] = "evre_2", ["aciklama"] = "2x1,5 cm evre 2 bası yarası; serum fizyolojik ile temizlendi, hidrokolloid örtü.", ["kaydeden_id"] = per["Elif Kaya"] });
        // A later wound record on the same site and stage, showing healing.
        BakimKaydet(new Kayit { ["sakin_id"] = sk["ayse"], ["zaman"] = GunTarihi(-1) + " 10:20:00", ["tur"] = "yara_bakim", ["yara_bolge"] = "Sakrum",
            ["yara_evre"] = "evre_2", ["aciklama"] = "Yara yatağı temiz, kenarlar küçülüyor. Örtü değiştirildi.", ["kaydeden_id"] = per["Elif Kaya"] });
        // aktiviteler
        foreach (var (anah, txt) in new[] { ("hatice", "Bahçede 20 dk yürüyüş (refakatli)."), ("meryem", "Müzik terapisi grubuna katıldı, türkü söyledi."),
            ("huseyin", "Fizyoterapide denge egzersizleri."), ("emre", "Resim atölyesi: suluboya çalışması.") })
            BakimKaydet(new Kayit { ["sakin_id"] = sk[anah], ["zaman"] = GunTarihi(-1) + " 15:00:00", ["tur"] = "aktivite",
                ["aciklama"] = txt, ["aile_gorunur"] = 1, ["kaydeden_id"] = per["Burak Yıldız"] });
        // devir ve hekim notları
        BakimKaydet(new Kayit { ["sakin_id"] = null!, ["zaman"] = GunTarihi(-1) + " 08:00:00", ["tur"] = "devir_notu", ["aciklama"] = "Gece sakin geçti. Zehra Hanım için sabah oksijen saturasyonu yakın izlenecek.", ["kaydeden_id"] = per["Serkan Aydın"], ["okundu"] = 1, ["okuyan_id"] = per["Murat Demir"] });
        // Handover note that matches the fall incident saved below. It is already marked as read.
        BakimKaydet(new Kayit { ["sakin_id"] = sk["huseyin"], ["zaman"] = GunTarihi(-1) + " 16:00:00", ["tur"] = "devir_notu", ["aciklama"] = "Sabah banyoda düştü; sağ dirsekte kızarıklık. Akşam vardiyası yürürken refakat etsin.", ["kaydeden_id"] = per["Elif Kaya"], ["okundu"] = 1, ["okuyan_id"] = per["Ramazan Öztürk"] });
        // A recent note with no read flag, left unread.
        BakimKaydet(new Kayit { ["sakin_id"] = sk["ibrahim"], ["zaman"] = ZamanMetni(simdi.AddMinutes(-50)), ["tur"] = "devir_notu", ["aciklama"] = "İki kez öksürük nöbeti oldu, ateşi 38,4. Hekim vizitinde gösterilsin; PEG beslenme hızı azaltıldı.", ["kaydeden_id"] = per["Serkan Aydın"] });
        // Doctor's note dated two days ago.
        BakimKaydet(new Kayit { ["sakin_id"] = sk["alirza"], ["zaman"] = GunTarihi(-2) + " 11:00:00", ["tur"] = "hekim_notu", ["aciklama"] = "Vizit: rijidite artışı yok; levodopa saatlerine uyum önemli.", ["kaydeden_id"] = per["Dr. Ahmet Erdem"] });

        // olaylar
        void OlayKaydet(Kayit v) => app.Kaydet("olay_kaydi", v, null, null, s);
        // An open incident. The doctor was informed 40 minutes after the fall.
        OlayKaydet(new Kayit { ["sakin_id"] = sk["huseyin"], ["olay_zamani"] = GunTarihi(-1) + " 06:30:00", ["yer"] = "banyo_wc", ["tur"] = "dusme",
            ["ciddiyet"] = "hafif", ["tanik"] = "Gülsüm Koç", ["aciklama"] = "Sabah banyoda zemin ıslakken dengesini kaybedip düştü. Bilinci açık, sağ dirsekte kızarıklık.",
            ["ilk_mudahale"] = "Vital bulgular alındı, buz uygulandı, hemşire değerlendirdi.", ["hekime_bildirim_zamani"] = GunTarihi(-1) + " 07:10:00",
            ["bildiren_id"] = per["Gülsüm Koç"], ["durum"] = "acik" });
        // A closed fall with root cause, measures and reviewer filled in, along with family
        // notification.
        OlayKaydet(new Kayit { ["sakin_id"] = sk["mehmet"], ["olay_zamani"] = GunTarihi(-40) + " 21:10:00", ["yer"] = "oda", ["tur"] = "dusme",
            ["ciddiyet"] = "zarar_yok", ["aciklama"] = "Gece tuvalete giderken yatağın yanında kaydı; yaralanma yok.", ["ilk_mudahale"] = "Kontrol edildi, yatağa alındı.",
            ["aileye_bildirim_zamani"] = GunTarihi(-40) + " 22:00:00", ["bildirilen_yakin_id"] = yk["mehmet"], ["kok_neden"] = "Kaygan terlik ve karanlık oda.",
            ["alinan_onlem"] = "Kaymaz çorap, gece lambası, yatak alçaltıldı.", ["bildiren_id"] = per["Ramazan Öztürk"],
            ["inceleyen_id"] = per["Elif Kaya"], ["durum"] = "kapandi" });
        // A closed medication error with both the doctor and family notification times set.
        OlayKaydet(new Kayit { ["sakin_id"] = sk["alirza"], ["olay_zamani"] = GunTarihi(-20) + " 10:00:00", ["yer"] = "oda", ["tur"] = "ilac_hatasi",
            ["ciddiyet"] = "hafif", ["aciklama"] = "10:00 levodopa dozu 70 dk gecikmeyle verildi; titreme arttı.",
            ["ilk_mudahale"] = "Doz verildi, hekime bilgi verildi.", ["hekime_bildirim_zamani"] = GunTarihi(-20) + " 11:15:00",
            ["aileye_bildirim_zamani"] = GunTarihi(-20) + " 12:00:00", ["bildirilen_yakin_id"] = yk["alirza"],
            ["kok_neden"] = "Vardiya devrinde kağıt çizelgede saat atlandı.", ["alinan_onlem"] = "Tablet ilaç turuna geçildi; levodopa saatleri kırmızı işaretli.",
            ["bildiren_id"] = per["Murat Demir"], ["inceleyen_id"] = per["Elif Kaya"], ["durum"] = "kapandi" });
        // An incident still under review, with no reviewer.
        OlayKaydet(new Kayit { ["sakin_id"] = sk["emre"], ["olay_zamani"] = GunTarihi(-10) + " 17:40:00", ["yer"] = "yemekhane", ["tur"] = "saldirganlik",
            ["ciddiyet"] = "hafif", ["tanik"] = "Fatma Şahin", ["aciklama"] = "Yemekhanede kalabalıkta huzursuzlandı, bir arkadaşını itti.",
            ["ilk_mudahale"] = "Sakin ortama alındı, PRN talimatı gerekmedi.", ["aileye_bildirim_zamani"] = GunTarihi(-10) + " 18:30:00",
            ["bildirilen_yakin_id"] = yk["emre"], ["bildiren_id"] = per["Fatma Şahin"], ["durum"] = "incelemede" });
        // A complaint with no injury, left open.
        OlayKaydet(new Kayit { ["sakin_id"] = sk["meryem"], ["olay_zamani"] = GunTarihi(-5) + " 14:00:00", ["yer"] = "diger", ["tur"] = "sikayet",
            ["ciddiyet"] = "zarar_yok", ["aciklama"] = "Kızı çamaşırların geç teslim edildiğini bildirdi.", ["bildiren_id"] = per["Zeynep Arslan"], ["durum"] = "acik" });

        // cari hareket ve tahakkuk
        var (AyasS, AysN) = AySinir(OAy[..7]);
        // AySinir splits the "yyyy-MM" of two months ago into the period's first and last dates,
        // and DonemAdi gives the period's display name.
        string donBas = AyasS, donBit = AysN, donAdi = DonemAdi(donBas);
        // Invoices are dated on the first of last month.
        string issue = GcAy;
        // This resident pays only half of the invoice total.
        string fark = "mehmet";
        string[] emanetliler = { "emine", "ayse", "huseyin" };
        // Bills privately paying residents for the period two months ago, approves the invoice,
        // then records a payment.
        foreach (var (anah, t) in sakinler)
        {
            // Reads the saved resident so the payment source and admission date come from stored
            // data.
            var sr = app.Bul("sakin", sk[anah]);
            // Skips residents outside the Aile payment set, those without an admission date, and
            // those admitted after the period end. The ordinal comparison works because both are
            // yyyy-MM-dd.
            if (!Aile.Contains(sr.Metin("odeme_kaynagi")) || sr.Bos("kabul_tarihi") ||
                string.CompareOrdinal(sr.Metin("kabul_tarihi"), donBit) > 0) continue;
            // Builds the invoice lines for the period. A null result means there is nothing to
            // bill, and the resident is skipped.
            var tk = AileTahakkukSatir(app, sr, donBas, donBit);
            if (tk == null) continue;
            // Saves a draft with tk.Kalemler as its lines. The following call re-saves it under
            // tahId with status "onayli".
            long tahId = app.Kaydet("tahakkuk", new Kayit
            {
                ["tur"] = "aile_aylik", ["donem_bas"] = donBas, ["donem_bit"] = donBit, ["sakin_id"] = sk[anah],
                ["duzenleme_tarihi"] = issue, ["kdv_orani"] = 10, ["durum"] = "taslak",
                ["aciklama"] = donAdi + " dönem sonu aile tahakkuku",
                ["e_fatura_no"] = "GIB" + donBas[..4] + Demo.Sayi(1000, 99999).ToString("000000000", Inv),
            }, null, tk.Kalemler, s);
            // onaya alınır
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onayli" }, tahId, null, s);
            // Re-read after approval so the stored genel_toplam can be used for the payment
            // amount.
            var tKayit = app.Bul("tahakkuk", tahId);

            // The "hatice" invoice gets no payment and stays unpaid.
            if (anah != "hatice")
            {
                // tahsilat: emanetliler bu ayın başında öder, mehmet yarısını öder
                string tar;
                // Residents with a deposit account pay on day 1–6 of this month, but never later
                // than today. The others pay on day 2–15 of last month.
                if (Array.IndexOf(emanetliler, anah) >= 0)
                {
                    string ayBasi = AyGun(BuAy, (int)Demo.Sayi(1, 6));
                    // Takes whichever is earlier: today, or the chosen early-month day.
                    tar = string.CompareOrdinal(bugunTarih, ayBasi) <= 0 ? bugunTarih : ayBasi;
                }
                else
                    tar = AyGun(issue, (int)Demo.Sayi(2, 15));
                // Half the total, rounded to 2 decimals. For example, 64,000.01 becomes 32,000.01
                // after rounding.
                decimal tt = anah == fark ? Yuvarla(tKayit.Ondalik("genel_toplam") / 2, 2) : tKayit.Ondalik("genel_toplam");
                app.Kaydet("cari_hareket", new Kayit
                {
                    ["tur"] = "tahsilat", ["tarih"] = tar, ["sakin_id"] = sk[anah], ["yakin_id"] = yk[anah],
                    ["tutar"] = tt, ["odeme_yontemi"] = Demo.Sec("havale_eft", "havale_eft", "kredi_karti", "nakit"),
                    ["tahakkuk_id"] = tahId, ["aciklama"] = donAdi + " bakım ücreti",
                }, null, null, s);
            }
        }
        // bakanlık hak edişi
        var hl = new List<Kayit>();
        // Collects ministry care-fee lines for residents whose payment source is in the Bakanlik
        // set.
        foreach (var (anah, t) in sakinler)
        {
            var sr = app.Bul("sakin", sk[anah]);
            if (!Bakanlik.Contains(sr.Metin("odeme_kaynagi"))) continue;
            // Calculates the resident's entitlement for the same period.
            var hk = HakedisSatir(app, sr, donBas, donBit, null);
            // Only lines with a positive total and no errors go into the invoice.
            if (hk.Toplam > 0 && hk.Hatalar.Count == 0) hl.Add(HakedisKalemi(hk, donAdi));
        }
        // With no valid line, no ministry invoice or payment is created.
        if (hl.Count > 0)
        {
            // Draft without an e-invoice number. The number is set only at approval, which is
            // different from the family invoices above.
            long hkId = app.Kaydet("tahakkuk", new Kayit
            {
                ["tur"] = "bakanlik_hakedis", ["donem_bas"] = donBas, ["donem_bit"] = donBit, ["duzenleme_tarihi"] = issue,
                ["kdv_orani"] = 10, ["durum"] = "taslak", ["aciklama"] = donAdi + " bakanlık bakım ücreti hak edişi",
            }, null, hl, s);
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onayli",
                ["e_fatura_no"] = "EF" + donBas[..4] + Demo.Sayi(1000, 99999).ToString("000000000", Inv) }, hkId, null, s);
            // Re-read to get the computed total for the payment.
            var hkr = app.Bul("tahakkuk", hkId);
            // The ministry pays on day 24 of last month, or today if that is earlier.
            string odendi = AyGun(issue, 24);
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tur"] = "tahsilat", ["tarih"] = string.CompareOrdinal(bugunTarih, odendi) <= 0 ? bugunTarih : odendi,
                ["tutar"] = hkr.Ondalik("genel_toplam"), ["odeme_yontemi"] = "bakanlik_odemesi", ["tahakkuk_id"] = hkId,
                ["aciklama"] = donAdi + " hak ediş ödemesi (il müdürlüğü)",
            }, null, null, s);
        }
        // A 30,000 deposit for every resident with a fee and an admission date. Fee-free residents
        // and the one without an admission date are skipped.
        foreach (var (anah, t) in sakinler)
            if (t.Ucret != 0 && t.Kabul != null)
                app.Kaydet("cari_hareket", new Kayit { ["tur"] = "depozito_alindi", ["tarih"] = t.Kabul, ["sakin_id"] = sk[anah],
                    ["yakin_id"] = yk[anah], ["tutar"] = 30000, ["odeme_yontemi"] = "havale_eft", ["aciklama"] = "Hizmet sözleşmesi depozitosu" }, null, null, s);

        // emanet hesabı: harçlık yatırma ve harcamalar
        void CariEkle(string anahtar, string tur, decimal tutar, int gunOnce, Kayit? ek = null)
        {
            // Saves an entry dated gunOnce days ago. Only deposit-account payments, refunds and
            // deposit refunds get the primary relative.
            var kayit = new Kayit { ["tur"] = tur, ["tarih"] = GunTarihi(-gunOnce), ["sakin_id"] = sk[anahtar],
                ["yakin_id"] = tur is "emanet_yatirma" or "emanet_iade" or "depozito_iade" ? yk[anahtar] : null };
            // The base fields win over ek, and ek wins over tutar. The amount is added last, so an
            // ek carrying tutar would keep its own value.
            app.Kaydet("cari_hareket", Birlesim(Birlesim(kayit, ek), new Kayit { ["tutar"] = tutar }), null, null, s);
        }
        // Each pair is a resident key and a monthly pocket-money amount. Every key also needs a
        // primary relative in yk.
        foreach (var (anah, harclik) in new[] { ("hatice", 3000), ("emine", 2000), ("meryem", 2500),
                                                ("mehmet", 1500), ("huseyin", 2000), ("alirza", 1000),
                                                ("sevgi", 1500), ("emre", 1200) })
        {
            // The deposit-account payment is 50–80 days ago, so it comes before the two spendings
            // 20–45 and 5–18 days ago.
            CariEkle(anah, "emanet_yatirma", harclik, (int)Demo.Sayi(50, 80),
                new Kayit { ["odeme_yontemi"] = "nakit", ["islem_yapan_id"] = per["Zeynep Arslan"], ["aciklama"] = "Aylık harçlık" });
            // The explicit long on the first value makes the other values long too.
            long kuafor = Demo.Sec(180L, 220, 250);
            CariEkle(anah, "emanet_harcama", kuafor, (int)Demo.Sayi(20, 45), new Kayit { ["harcama_kalemi"] = "kuafor",
                ["islem_yapan_id"] = per["Zeynep Arslan"], ["aciklama"] = "Kuaför / berber" });
            long vestKosmetik = Demo.Sec(95L, 140, 160);
            CariEkle(anah, "emanet_harcama", vestKosmetik, (int)Demo.Sayi(5, 18), new Kayit { ["harcama_kalemi"] = "kisisel_bakim",
                ["islem_yapan_id"] = per["Zeynep Arslan"], ["aciklama"] = "Şampuan, krem, diş macunu" });
        }
        // A single clothing purchase with a witness.
        CariEkle("meryem", "emanet_harcama", 650, 9, new Kayit { ["harcama_kalemi"] = "kiyafet", ["islem_yapan_id"] = per["Zeynep Arslan"],
            ["tanik_id"] = per["Fatma Şahin"], ["aciklama"] = "Kışlık hırka ve terlik (fiş dosyada)" });
        // The refund is dated two days after day 20 of last month, the same day as the departure
        // movement. Math.Max keeps the offset at 0 or more, so the date is never after today.
        CariEkle("osman", "depozito_iade", 30000, Math.Max(0, GunFark(AyGun(issue, 20), bugunTarih) - 2), new Kayit { ["odeme_yontemi"] = "havale_eft", ["aciklama"] = "Ayrılışta depozito iadesi" });

        // Runs last, after every dose record has been saved.
        Cb.AtlananIsaretle(app);
    }
}
