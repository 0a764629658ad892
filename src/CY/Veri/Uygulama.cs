/*
 * Puts a schema-driven record layer on one SQLite file. The constructor creates any missing schema
 * tables. Reads turn a Kosul into a parameterised WHERE clause. Kaydet and Sil each run inside one
 * savepoint, combining defaults, validation, Davranis hooks, totals for tables with line items,
 * item rewriting and an islem_kaydi audit row. Davranis supplies hooks, defaults and computed
 * fields keyed by table and field, and Kimlik supplies the user id for audit rows. Settings are
 * text rows in the ayar table, and keys with the sektor_ prefix are read through typed helpers.
 */
using System.IO;
using System.Globalization;

namespace CY.Veri;

/// <summary>Açık bir veritabanı, şema, sektör kayıtları ve oturum kimliği.</summary>
public class Uygulama : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    /// <summary>Veritabanı dosyası.</summary>
    public string VeriYolu { get; }
    /// <summary>Arayüzün bağladığı bildirim kancası (tür, ileti).</summary>
    public Action<string, string>? Bildirimci { get; set; }
    /// <summary>Arayüzün bağladığı değişiklik kancası (tablo, kayıt id).</summary>
    public Action<string, long>? Degisti { get; set; }

    public Uygulama(string veriYolu, Sema sema, Davranis davranis)
    {
        // The path is made absolute so VeriYolu and DosyaKlasoru do not change if the working
        // directory changes. The parent folder is created before SQLite opens the file.
        VeriYolu = Path.GetFullPath(veriYolu);
        Directory.CreateDirectory(Path.GetDirectoryName(VeriYolu)!);
        Sema = sema;
        Davranis = davranis;
        Db = new Veritabani(VeriYolu);
        Kimlik = new Kimlik(this);
        // Only missing tables are created, each with an integer id primary key and one column per
        // stored field typed by SutunTuru. An existing table keeps its columns, because IF NOT
        // EXISTS skips it entirely.
        foreach (var t in sema.Tablolar)
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{t.Ad}` (`id` INTEGER PRIMARY KEY{string.Concat(t.Saklananlar.Select(a => $", `{a.Ad}` {a.SutunTuru}"))})");
    }

    public void Dispose() => Db.Dispose();

    /// <summary>
    /// Reads pass table names through here and put the schema's Ad into the SQL. An unknown name
    /// throws Hata before any query runs.
    /// </summary>
    TabloTanimi Tablo(string tablo) => Sema.Tablo(tablo) ?? throw new Hata($"Bilinmeyen tablo: {tablo}");

    // ---------------------------------------------------------------- okuma

    static string Bugunden(int gun) => Saat.Bugun.AddDays(gun).ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// These are the operator suffixes a Kosul key may end with after its last space, such as
    /// "baslangic &lt;=". A key without one compares with =.
    /// </summary>
    static readonly string[] Islecler = { "!=", "<=", ">=", "<", ">" };

    /// <summary>
    /// Builds AND-joined conditions with values bound in key order. A ":+Ngun" or ":-Ngun" string
    /// becomes today's date shifted by N days, and the sign is required. Null gives IS NULL, or IS
    /// NOT NULL for !=. A list gives IN or NOT IN. Example: "tarih &gt;=" with ":-7gun" gives
    /// "`tarih` &gt;= ?" bound to the date seven days back.
    /// </summary>
    static (string Sql, List<object?> Degerler) Where(Kosul kosul)
    {
        var parcalar = new List<string>(); var degerler = new List<object?>();
        foreach (var (anahtar, ham) in kosul)
        {
            var bosluk = anahtar.LastIndexOf(' ');
            // The suffix counts only when the text after the last space is in Islecler and the
            // space is not the first character. Otherwise the whole key, spaces included, becomes
            // the column name.
            var op = bosluk > 0 && Islecler.Contains(anahtar[(bosluk + 1)..]) ? anahtar[(bosluk + 1)..] : "=";
            var alan = $"`{(op == "=" ? anahtar : anahtar[..bosluk]).Trim()}`";
            var deger = ham is string s && System.Text.RegularExpressions.Regex.Match(s, @"^:([+-]\d+)gun$") is { Success: true } m
                ? Bugunden(int.Parse(m.Groups[1].Value, Inv)) : ham;
            if (deger is null or DBNull) parcalar.Add(alan + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            else if (Cevir.Liste(deger))
            {
                var liste = ((System.Collections.IEnumerable)deger).Cast<object?>().ToList();
                // An empty list becomes the constant 0, which matches no row, or 1 for !=, which
                // matches every row, and it binds no values.
                if (liste.Count == 0) { parcalar.Add(op == "!=" ? "1" : "0"); continue; }
                parcalar.Add($"{alan} {(op == "!=" ? "NOT IN" : "IN")} ({string.Join(", ", liste.Select(_ => "?"))})");
                degerler.AddRange(liste);
            }
            else { parcalar.Add($"{alan} {op} ?"); degerler.Add(deger); }
        }
        // Ham entries are appended verbatim in parentheses after the field conditions, and they
        // add nothing to the bound values.
        parcalar.AddRange(kosul.Ham.Select(h => "(" + h + ")"));
        return (parcalar.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", parcalar), degerler);
    }

    public List<Kayit> Listele(string tablo, Kosul kosul, string? sira = null, int? limit = null, int atla = 0)
    {
        var (where, degerler) = Where(kosul);
        // With no sira the rows come back in id order. sira is inserted into the SQL as written.
        var sql = $"SELECT * FROM `{Tablo(tablo).Ad}`{where}" + (string.IsNullOrWhiteSpace(sira) ? " ORDER BY `id` ASC" : " ORDER BY " + sira);
        // An offset without a limit binds -1, which SQLite reads as no limit. These two values
        // come after the WHERE values, matching the order of the placeholders.
        if (limit is not null || atla > 0) { sql += " LIMIT ? OFFSET ?"; degerler.Add(limit ?? -1); degerler.Add(atla); }
        return Db.Satirlar(sql, degerler.ToArray());
    }

    public int Say(string tablo, Kosul kosul)
    {
        var (where, degerler) = Where(kosul);
        return (int)Db.DegerTam($"SELECT COUNT(*) FROM `{Tablo(tablo).Ad}`{where}", degerler.ToArray());
    }

    /// <summary>
    /// An id of 0 returns null without a query. A missing row also gives null.
    /// </summary>
    public Kayit? Bul(string tablo, long id) => id == 0 ? null : Db.Satir($"SELECT * FROM `{Tablo(tablo).Ad}` WHERE `id` = ?", id);

    // ---------------------------------------------------------------- yazma

    /// <summary>Değeri alanın sütun türüne çevirir (tarih yyyy-MM-dd, zaman yyyy-MM-dd HH:mm:ss, bayrak 0/1).</summary>
    static object? Sakla(AlanTanimi a, object? v)
    {
        // An empty flag is stored as 0 rather than NULL. Every other empty value is stored as
        // NULL.
        if (Cevir.NullVeyaBos(v)) return a.Tur == "bayrak" ? 0L : null;
        // A tarih or zaman value that cannot be read as a date is stored as its text. In Kaydet,
        // Denetle has already rejected such values.
        return a.Tur switch
        {
            "tam" or "ref" => Cevir.Tam(v),
            "bayrak" => v is bool b ? (b ? 1L : 0L) : Cevir.Ondalik(v) != 0 ? 1L : 0L,
            "ondalik" => Cevir.Ondalik(v),
            "tarih" => Cevir.Tarih(v) is { } t ? t.ToString("yyyy-MM-dd", Inv) : Cevir.Metin(v),
            "zaman" => Cevir.Tarih(v) is { } z ? z.ToString("yyyy-MM-dd HH:mm:ss", Inv) : Cevir.Metin(v),
            _ => Cevir.Metin(v),
        };
    }

    /// <summary>
    /// Returns an error message or null. An empty value fails only when the field is required. tam
    /// and ref need a whole number, so 3.0 passes and 3.5 fails. bayrak accepts a bool or the
    /// number 0 or 1. A tarih string must be exactly ten characters after trimming, so a day-first
    /// form without leading zeros fails. Unlisted types always pass.
    /// </summary>
    static string? Denetle(AlanTanimi a, object? v)
    {
        if (Cevir.NullVeyaBos(v)) return a.Zorunlu ? $"{a.Etiket} zorunludur." : null;
        var uygun = a.Tur switch
        {
            "tam" or "ref" => Cevir.SayisalMi(v) && Cevir.Ondalik(v) == Math.Truncate(Cevir.Ondalik(v)),
            "ondalik" => Cevir.SayisalMi(v),
            "bayrak" => v is bool || (Cevir.SayisalMi(v) && Cevir.Ondalik(v) is 0 or 1),
            "tarih" => v is DateTime || (v is string s && s.Trim().Length == 10 && Cevir.Tarih(s) is not null),
            "zaman" => Cevir.Tarih(v) is not null,
            _ => true,
        };
        return uygun ? null : $"{a.Etiket}: geçersiz değer ({Cevir.Metin(v)}).";
    }

    internal object? Varsayilan(TabloTanimi t, AlanTanimi a) =>
        Davranis.Varsayilanlar.TryGetValue((t.Ad, a.Ad), out var f) ? f(this)
        : a.Varsayilan switch { "@bugun" => Tr.Bugun(), "@simdi" => Tr.Simdi(), var v => v };

    /// <summary>Kaydı şemaya göre denetleyip kancalarla işler, yazar ve yeniden okunan kaydın id'sini döner.</summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, List<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var t = Tablo(tablo);
        secenek ??= new KaydetSecenek();
        long sonucId = 0;
        // Everything runs in one savepoint, or in a new transaction if none is open. A failing
        // validation, hook or statement therefore undoes the row, its items and the audit entry
        // together. Degisti fires only after the save succeeds.
        Db.KayitNoktasi(() =>
        {
            Kayit? eski = null;
            Kayit k;
            // An update starts from the stored row and overlays the given fields, so omitted
            // fields keep their values. A null, 0 or negative id inserts instead, and an id with
            // no row throws.
            if (id is > 0)
            {
                eski = Bul(tablo, id.Value) ?? throw new Hata($"{t.Baslik}: kayıt bulunamadı ({id}).");
                k = new Kayit(eski);
                foreach (var (alan, deger) in kayit) k[alan] = deger;
                k["id"] = eski.Id;
            }
            else
            {
                // An insert drops any given id so SQLite assigns one. It fills absent stored
                // fields from their defaults, skipping auto-numbered and total fields. A flag with
                // no default gets 0, and other fields with a null default stay absent.
                k = new Kayit(kayit);
                k.Remove("id");
                foreach (var a in t.Saklananlar.Where(a => !k.ContainsKey(a.Ad) && a.Otomatik is null && !a.Toplam))
                {
                    var v = Varsayilan(t, a);
                    if (v is not null || a.Tur == "bayrak") k[a.Ad] = v ?? 0L;
                }
            }
            var hatalar = new Dictionary<string, string>();
            // Checks every stored field that is neither auto-numbered nor a total, after the
            // merge. All failures are gathered per field and thrown together before any hook runs.
            foreach (var a in t.Saklananlar.Where(a => a.Otomatik is null && !a.Toplam))
                if (Denetle(a, k[a.Ad]) is { } h) hatalar[a.Ad] = h;
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

            // Each Oncesi hook may return a replacement record, which the next hook receives.
            // Their changes are not validated again.
            foreach (var f in Davranis.Al(Davranis.Oncesi, tablo)) k = f(k, eski, this, kalemler);

            if (t.Kalem is not null)
            {
                // With items, ara_toplam is the sum of quantity × unit price, each line rounded to
                // two places. Without them the merged ara_toplam is kept. Example: 1000 minus
                // indirim 100 at kdv_orani 20 gives matrah 900, kdv 180 and genel_toplam 1080.
                if (kalemler is not null) k["ara_toplam"] = kalemler.Sum(x => Math.Round(x.Ondalik("miktar") * x.Ondalik("birim_fiyat"), 2, MidpointRounding.AwayFromZero));
                var matrah = k.Ondalik("ara_toplam") - k.Ondalik("indirim");
                var kdv = Math.Round(matrah * k.Ondalik("kdv_orani") / 100, 2, MidpointRounding.AwayFromZero);
                k["ara_toplam"] = k.Ondalik("ara_toplam"); k["matrah"] = matrah; k["kdv_tutari"] = kdv; k["genel_toplam"] = matrah + kdv;
            }

            if (eski is null)
            {
                sonucId = SatirEkle(t, k);
                // Auto numbers need the new id, so they are written after the insert, and only
                // into fields left empty. A prefix P and id 42 give P000042.
                foreach (var a in t.Alanlar.Where(a => a.Otomatik is not null && k.Bos(a.Ad)))
                    Db.Sorgu($"UPDATE `{t.Ad}` SET `{a.Ad}` = ? WHERE `id` = ?", a.Otomatik + sonucId.ToString("D6", Inv), sonucId);
            }
            else
            {
                sonucId = eski.Id;
                // Only fields present in the merged record that have columns are written. Because
                // the merge starts from the stored row, this is normally every stored column.
                var sutunlar = t.Saklananlar.Where(a => k.ContainsKey(a.Ad)).ToList();
                var degerler = sutunlar.Select(a => Sakla(a, k[a.Ad]));
                if (sutunlar.Count > 0)
                    Db.Sorgu($"UPDATE `{t.Ad}` SET {string.Join(", ", sutunlar.Select(a => $"`{a.Ad}` = ?"))} WHERE `id` = ?", degerler.Append(sonucId).ToArray());
            }
            // Items are replaced only when a list is passed, and null leaves the existing items
            // untouched.
            if (t.Kalem is { } kt && kalemler is not null) KalemleriYaz(kt.Tablo, kt.Anahtar, sonucId, kalemler);

            // The row is re-read so the audit name and the Sonrasi hooks see stored values, auto
            // numbers included. The audit row is written before those hooks, so a hook that throws
            // also rolls it back.
            var yeni = Bul(tablo, sonucId)!;
            if (secenek.Denetim) KayitEkle(eski is null ? "ekle" : "guncelle", tablo, sonucId, GorunumAdi(tablo, sonucId));
            foreach (var f in Davranis.Al(Davranis.Sonrasi, tablo)) f(yeni, eski, this, kalemler);
        });
        // Sessiz suppresses only this callback, while Denetim separately controls the audit row.
        if (!secenek.Sessiz) Degisti?.Invoke(tablo, sonucId);
        return sonucId;
    }

    /// <summary>
    /// Deletes every item of the parent, then inserts copies with the parent key set. Items go
    /// through SatirEkle only, so no defaults, validation or hooks apply, and fields without
    /// columns are dropped.
    /// </summary>
    void KalemleriYaz(string tablo, string anahtar, long ustId, List<Kayit> kalemler)
    {
        var t = Tablo(tablo);
        Db.Sorgu($"DELETE FROM `{t.Ad}` WHERE `{anahtar}` = ?", ustId);
        foreach (var kalem in kalemler) SatirEkle(t, new Kayit(kalem) { [anahtar] = ustId });
    }

    /// <summary>Kaydın şemada sütunu olan alanlarını yeni satır olarak yazar; yeni id'yi döner.</summary>
    long SatirEkle(TabloTanimi t, Kayit k)
    {
        // Keys without a schema column are ignored. If none remain, a row of column defaults is
        // inserted.
        var sutunlar = t.Saklananlar.Where(a => k.ContainsKey(a.Ad)).ToList();
        return sutunlar.Count == 0
            ? Db.Ekle($"INSERT INTO `{t.Ad}` DEFAULT VALUES")
            : Db.Ekle($"INSERT INTO `{t.Ad}` ({string.Join(", ", sutunlar.Select(a => $"`{a.Ad}`"))}) VALUES ({string.Join(", ", sutunlar.Select(_ => "?"))})",
                sutunlar.Select(a => Sakla(a, k[a.Ad])).ToArray());
    }

    /// <summary>Kaydı kancalarıyla ve kalemleriyle siler.</summary>
    public void Sil(string tablo, long id)
    {
        var t = Tablo(tablo);
        Db.KayitNoktasi(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata($"{t.Baslik}: kayıt bulunamadı ({id}).");
            // The display name is read before the delete, because GorunumAdi looks the row up. If
            // a SilOncesi hook throws, the savepoint rolls back and nothing is deleted.
            var ad = GorunumAdi(tablo, id);
            foreach (var f in Davranis.Al(Davranis.SilOncesi, tablo)) f(k, this);
            Db.Sorgu($"DELETE FROM `{t.Ad}` WHERE `id` = ?", id);
            // Line items of the parent go too. Unlike Kaydet, the audit row and the Degisti call
            // always happen here.
            if (t.Kalem is { } kt) Db.Sorgu($"DELETE FROM `{kt.Tablo}` WHERE `{kt.Anahtar}` = ?", id);
            foreach (var f in Davranis.Al(Davranis.SilSonrasi, tablo)) f(k, this);
            KayitEkle("sil", tablo, id, ad);
        });
        Degisti?.Invoke(tablo, id);
    }

    // ---------------------------------------------------------------- ayarlar

    public string Ayar(string anahtar, string varsayilan = "") =>
        Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ? ORDER BY `id` LIMIT 1", anahtar) ?? varsayilan;

    /// <summary>
    /// Existing rows are updated first, and all rows with that key change. A new row is inserted
    /// only when none matched. Values are stored as text, and Ayar reads back the row with the
    /// lowest id.
    /// </summary>
    public void AyarYaz(string anahtar, object? deger)
    {
        var metin = Cevir.Metin(deger);
        if (Db.Calistir("UPDATE `ayar` SET `deger` = ? WHERE `anahtar` = ?", metin, anahtar) == 0)
            Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, metin);
    }

    /// <summary>
    /// A blank or whitespace-only setting counts as unset. The typed helpers also fall back to
    /// their default when the text is not numeric.
    /// </summary>
    string? SektorDegeri(string anahtar) => Ayar("sektor_" + anahtar) is { } v && v.Trim().Length > 0 ? v : null;
    public string SektorAyar(string anahtar, object? varsayilan = null) => SektorDegeri(anahtar) ?? Cevir.Metin(varsayilan);
    public long SektorAyarTam(string anahtar, long varsayilan) => SektorDegeri(anahtar) is { } v && Cevir.SayisalMi(v) ? Cevir.Tam(v) : varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => SektorDegeri(anahtar) is { } v && Cevir.SayisalMi(v) ? Cevir.Ondalik(v) : varsayilan;

    // ---------------------------------------------------------------- diğer

    public void Dogrula(bool kosul, string mesaj) { if (!kosul) throw new Hata(mesaj); }

    /// <summary>
    /// Stores the digest from Kimlik.SifreOzeti, not the password, as a non-admin active user.
    /// Sessiz skips the Degisti callback.
    /// </summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol) =>
        Kaydet("kullanici", new Kayit { ["ad_soyad"] = adSoyad, ["eposta"] = eposta, ["sifre_ozeti"] = Kimlik.SifreOzeti(sifre), ["rol"] = rol, ["yonetici"] = 0, ["aktif"] = 1 },
            secenek: new KaydetSecenek { Sessiz = true });

    /// <summary>Yönetici kullanıcı (ilk kurulum).</summary>
    public long YoneticiOlustur(string adSoyad, string eposta, string sifre) =>
        Kaydet("kullanici", new Kayit { ["ad_soyad"] = adSoyad, ["eposta"] = eposta, ["sifre_ozeti"] = Kimlik.SifreOzeti(sifre), ["yonetici"] = 1, ["aktif"] = 1 });

    /// <summary>
    /// The row is stamped with the current time and Kimlik.KullaniciId.
    /// </summary>
    public void KayitEkle(string islem, string tablo, long kayitId, string aciklama) =>
        Db.Sorgu("INSERT INTO `islem_kaydi` (`zaman`, `kullanici_id`, `islem`, `tablo`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.KullaniciId, islem, tablo, kayitId, aciklama);

    /// <summary>
    /// Returns an empty string for a missing row. Otherwise it returns the text of the table's
    /// Gorunum field, or the id when none is set.
    /// </summary>
    public string GorunumAdi(string tablo, long id) =>
        Bul(tablo, id) is { } k ? (Tablo(tablo).Gorunum is { } g ? k.Metin(g) : k.Id.ToString(Inv)) : string.Empty;

    /// <summary>
    /// Reads the value as a comma-separated list and shows each part as the label of the matching
    /// option, keeping a part unchanged when nothing matches. With option a labelled A, "a, b"
    /// shows as "A, b".
    /// </summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return string.Empty;
        var secenekler = Sema.Tablo(tablo)?.Alan(alan)?.Secenekler ?? [];
        if (secenekler.Count == 0) return Cevir.Metin(deger);
        return string.Join(", ", Cevir.Metin(deger).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0)
            .Select(p => secenekler.FirstOrDefault(s => s.Deger == p).Etiket ?? p));
    }

    /// <summary>Hesaplanan (sanal) alanın değeri.</summary>
    public object? SanalDeger(string tablo, string alan, Kayit k) =>
        Davranis.Sanallar.TryGetValue((tablo, alan), out var f) ? f(k, this) : null;

    public void Bildir(string tur, string mesaj) => Bildirimci?.Invoke(tur, mesaj);

    /// <summary>
    /// Attached files live in a "dosyalar" folder next to the database file. A blank name yields
    /// null.
    /// </summary>
    public string DosyaKlasoru => Path.Combine(Path.GetDirectoryName(VeriYolu)!, "dosyalar");
    public string? DosyaYolu(string dosya) => string.IsNullOrWhiteSpace(dosya) ? null : Path.Combine(DosyaKlasoru, dosya);
}
