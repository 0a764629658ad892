/*
 * Gives local time truncated to whole seconds, and today's date at midnight.
 */
namespace CY.Veri;

/// <summary>Uygulamanın saati.</summary>
public static class Saat
{
    public static DateTime Simdi
    {
        get { var n = DateTime.Now; return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second); }
    }
    public static DateTime Bugun => Simdi.Date;
}
