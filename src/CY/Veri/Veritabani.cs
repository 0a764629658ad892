/*
 * Holds one SQLite connection with positional ? parameters. Numarala rewrites each ? outside
 * quotes into $p1, $p2 and so on, and Komut binds values in the same order after Bagla converts
 * decimals, bools and dates. Oku turns REAL results back into decimals. Every command joins the
 * transaction held in islem. Islem and KayitNoktasi call each other, so nested work becomes
 * savepoints inside one outer transaction.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQLite bağlantısı: ham SQL, işlem ve kayıt noktaları. "?" yer tutucuları sırayla bağlanır.</summary>
public class Veritabani : IDisposable
{
    readonly SqliteConnection bag;
    SqliteTransaction? islem;
    /// <summary>
    /// Only grows, so savepoint names stay unique for the connection's lifetime.
    /// </summary>
    int noktaSayaci;

    public Veritabani(string yol)
    {
        // Pooling is off, so Dispose closes the file handle instead of parking it in a pool.
        bag = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        bag.Open();
    }

    public void Dispose() => bag.Dispose();

    /// <summary>Tırnak dışındaki her "?" numaralı parametre olur.</summary>
    static string Numarala(string sql)
    {
        // Tracks one open quote character at a time, so '?', "?" and `?` stay literal. In "SELECT
        // '?', ?" only the second mark becomes $p1. A doubled '' closes and reopens the quote,
        // which leaves it balanced.
        var sb = new StringBuilder(sql.Length + 16);
        char? tirnak = null; var n = 0;
        foreach (var c in sql)
        {
            if (tirnak is { } t) { if (c == t) tirnak = null; sb.Append(c); continue; }
            if (c is '\'' or '"' or '`') tirnak = c;
            if (c == '?') sb.Append("$p").Append(++n); else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decimals are bound as double, so money is stored as REAL. Dates become invariant yyyy-MM-dd
    /// HH:mm:ss text.
    /// </summary>
    static object Bagla(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        decimal d => (double)d,
        bool b => b ? 1L : 0L,
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        _ => v,
    };

    SqliteCommand Komut(string sql, object?[] p)
    {
        var k = bag.CreateCommand();
        k.Transaction = islem;
        k.CommandText = Numarala(sql);
        for (var i = 0; i < p.Length; i++) k.Parameters.AddWithValue("$p" + (i + 1), Bagla(p[i]));
        return k;
    }

    /// <summary>
    /// NULL becomes null, and REAL comes back as decimal after passing through double.
    /// </summary>
    static object? Oku(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetFieldType(i) == typeof(double) ? Convert.ToDecimal(r.GetDouble(i)) : r.GetValue(i);

    internal int Calistir(string sql, params object?[] p) { using var k = Komut(sql, p); return k.ExecuteNonQuery(); }
    internal long Ekle(string sql, params object?[] p)
    {
        // The rowid query runs in the same command, so it reports this insert on this connection.
        using var k = Komut(sql + "; SELECT last_insert_rowid();", p);
        return (long)k.ExecuteScalar()!;
    }

    public void Sorgu(string sql, params object?[] p) => Calistir(sql, p);
    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();
    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (var i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r, i);
            liste.Add(s);
        }
        return liste;
    }
    object? Deger(string sql, object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        // Returns the first column of the first row, or null when there are no rows.
        return r.Read() && r.FieldCount > 0 ? Oku(r, 0) : null;
    }
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } v ? Cevir.Metin(v) : null;
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>Yalnız verilen alanları yazar: kanca, doğrulama, işlem kaydı ve bildirim yok.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        // Table and keys go into the SQL as written, and values skip the schema conversion in
        // Sakla. Only Bagla applies to them.
        if (degerler.Count == 0) return;
        var alanlar = degerler.ToList();
        Calistir($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => $"`{a.Key}` = ?"))} WHERE `id` = ?",
            alanlar.Select(a => a.Value).Append(id).ToArray());
    }

    /// <summary>İşlem: başarıda onaylanır, hatada geri alınıp hata yeniden fırlatılır. Açık bir işlemin içinde kayıt noktası olur.</summary>
    public void Islem(Action govde)
    {
        // A call inside an open transaction becomes a savepoint. islem is cleared in finally so
        // the next call starts a fresh transaction.
        if (islem is not null) { KayitNoktasi(govde); return; }
        islem = bag.BeginTransaction();
        try { govde(); islem.Commit(); }
        catch { islem.Rollback(); throw; }
        finally { islem.Dispose(); islem = null; }
    }

    /// <summary>Açık işlem içinde SAVEPOINT; hatada yalnız ona dönülür.</summary>
    public void KayitNoktasi(Action govde)
    {
        // Without a transaction it opens one through Islem. On failure it rolls back to the
        // savepoint and releases it, so the outer transaction stays usable, then rethrows.
        if (islem is null) { Islem(govde); return; }
        var ad = "kn" + ++noktaSayaci;
        islem.Save(ad);
        try { govde(); islem.Release(ad); }
        catch { islem.Rollback(ad); islem.Release(ad); throw; }
    }
}
