using BrameLor;
using Xunit;

namespace BrameLor.Tests;

public class BaslangicTesti
{
    /// <summary>Programın kendi test kipi: CbTestler'in altı davranış testi yeni demo veritabanlarında geçer.</summary>
    [Fact]
    public void TestKipiHepsiGecer()
    {
        var cikti = new StringWriter();
        var eski = Console.Out;
        Console.SetOut(cikti);
        int kod;
        try { kod = Giris.Main(new[] { "--test" }); }
        finally { Console.SetOut(eski); }
        Assert.True(kod == 0, cikti.ToString());
        Assert.Contains("6 passed, 0 failed", cikti.ToString());
    }
}
