using System.Globalization;
using System.Text.Json;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

/// <summary>
/// MainWindow reads its hardware inventory through SystemScanner's JSON helpers; these tests run
/// them on the shapes the inventory script produces.
/// </summary>
public class MainWindowHelpersTests
{
    [Fact]
    public void SharedJsonHelpersReadTheHardwareInventoryShapes()
    {
        // ConvertTo-Json writes one item as an object and several as an array; warnings may come
        // before the JSON, and WMI numbers can arrive as text.
        const string output = """
            WARNING: una consulta no respondió
            {"CPU":{"Name":"AMD Ryzen 5 5600X","NumberOfCores":6,"MaxClockSpeed":3701},
             "RAM":[{"Capacity":8589934592,"Speed":"3200","SMBIOSMemoryType":26},
                    {"Capacity":8589934592,"Speed":3200,"SMBIOSMemoryType":34}],
             "GPU":null,
             "Computer":{"TotalPhysicalMemory":"17179869184"}}
            """;

        using var document = JsonDocument.Parse(SystemScanner.ExtractJsonPayload(output, "{}"));
        var root = document.RootElement;

        var cpus = SystemScanner.Items(SystemScanner.Child(root, "CPU")).ToList();
        Assert.Single(cpus);
        Assert.Equal("AMD Ryzen 5 5600X", SystemScanner.Text(cpus[0], "Name"));
        Assert.Equal(6, SystemScanner.IntValue(cpus[0], "NumberOfCores"));

        var ram = SystemScanner.Items(SystemScanner.Child(root, "RAM")).ToList();
        Assert.Equal(2, ram.Count);
        Assert.Equal("3200", SystemScanner.Text(ram[0], "Speed"));
        Assert.Equal("3200", SystemScanner.Text(ram[1], "Speed"));
        Assert.Equal(17179869184d, SystemScanner.Number(SystemScanner.Child(root, "Computer"), "TotalPhysicalMemory"));
        Assert.Equal("DDR4 / DDR5", SystemScanner.ResolveRamMemoryType(ram));

        // A null or absent section reads as empty, so every card falls back to its default text.
        Assert.Empty(SystemScanner.Items(SystemScanner.Child(root, "GPU")));
        var missingMonitor = SystemScanner.First(SystemScanner.Child(root, "Monitors"));
        Assert.Equal(JsonValueKind.Undefined, missingMonitor.ValueKind);
        Assert.Equal("", SystemScanner.Text(missingMonitor, "Name"));
        Assert.Equal(0, SystemScanner.Number(missingMonitor, "ScreenWidth"));
    }

    [Fact]
    public void NumbersSentAsTextDoNotDependOnTheUserCulture()
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        try
        {
            using var document = JsonDocument.Parse("""{"Size":"3.5"}""");
            Assert.Equal(3.5, SystemScanner.Number(document.RootElement, "Size"));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }
}
