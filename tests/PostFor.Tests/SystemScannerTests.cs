/*
 * Tests SystemScanner's parsing of inventory and driver script output, plus its shared JSON
 * helpers, without running any scan. Private parse methods are reached through reflection on a
 * fresh scanner, so each test feeds raw text straight in and checks the resulting snapshot or
 * driver list. The raw samples cover noisy prefixes, mixed number formats, null or empty sections
 * and malformed JSON. Each expects documented fallback values rather than an exception.
 */
using System.Reflection;
using System.Text.Json;
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public class SystemScannerTests
{
    /// <summary>
    /// Looks up a non-public instance method by name and passes the raw text as its only argument.
    /// If the method is renamed, GetMethod returns null and the call fails with a
    /// NullReferenceException.
    /// </summary>
    private static T Invoke<T>(SystemScanner scanner, string method, string raw) =>
        (T)typeof(SystemScanner).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scanner, [raw])!;

    /// <summary>
    /// Each scanner logs to its own temp file named with a fresh GUID, so scanners built in
    /// separate tests never share a log.
    /// </summary>
    private static SystemScanner NewScanner(params DriverSourceItem[] sources) =>
        new(new AppLogger(Path.Combine(Path.GetTempPath(), $"postfor-scanner-{Guid.NewGuid():N}.log")), sources);

    [Fact]
    public void ParseHardware_ReadsTheInventoryAndFallsBackToDefaultsOnBadInput()
    {
        // The leading warning line must be skipped before the JSON is parsed. Capacity arrives
        // once as a string and once as a number. The second module has SMBIOSMemoryType 0 and
        // carries MemoryType instead. Network is null and Bluetooth is an empty array.
        const string raw = """
            WARNING: x
            {"Windows":{"Caption":"Microsoft Windows 11 Pro","OSArchitecture":"64 bits","BuildNumber":"26100"},
             "CPU":{"Name":"AMD  Ryzen 7   7800X3D","NumberOfCores":8,"NumberOfLogicalProcessors":16},
             "GPU":[{"Name":"NVIDIA GeForce RTX 4070","DriverVersion":"32.0.15.6094"}],
             "BaseBoard":{"Manufacturer":"ASRock","Product":"B650E PG-ITX"},
             "RAM":[{"Capacity":"17179869184","Speed":6000,"SMBIOSMemoryType":34},{"Capacity":17179869184,"Speed":6000,"SMBIOSMemoryType":0,"MemoryType":34}],
             "Disks":{"Model":"Samsung SSD 990 PRO 2TB","Size":2000398934016},
             "Network":null,"Bluetooth":[]}
            """;
        var snapshot = Invoke<HardwareSnapshot>(NewScanner(), "ParseHardware", raw);

        // The build line joins OSArchitecture and BuildNumber as "64 bits - Build 26100".
        Assert.Equal(("Microsoft Windows 11 Pro", "64 bits - Build 26100"), (snapshot.Windows, snapshot.WindowsBuild));
        // Runs of spaces in the CPU name collapse to one, and the detail line reads "8 núcleos /
        // 16 hilos".
        Assert.Equal(("AMD Ryzen 7 7800X3D", "8 núcleos / 16 hilos"), (snapshot.Cpu, snapshot.CpuDetail));
        // Two modules of 17179869184 bytes (16 GiB each) add up to 32 GB. The memory type reads
        // the same whichever of the two fields carries it.
        Assert.Equal(("32 GB DDR5", "DDR5 · 6000 MT/s"), (snapshot.Ram, snapshot.RamDetail));
        // Board joins manufacturer and product. Storage is 2000398934016 bytes / 1024³ ≈ 1863.01,
        // shown as "1863 GB".
        Assert.Equal(("ASRock B650E PG-ITX", "1863 GB"), (snapshot.Board, snapshot.StorageDetail));
        Assert.Equal(("No detectado", "No detectado"), (snapshot.Network, snapshot.Bluetooth));

        // Malformed JSON returns a snapshot of defaults instead of throwing, with an empty GPU
        // detail.
        var broken = Invoke<HardwareSnapshot>(NewScanner(), "ParseHardware", "{\"Windows\": [}");
        Assert.Equal(("Windows", "Build no disponible", "No detectado", ""), (broken.Windows, broken.WindowsBuild, broken.Cpu, broken.GpuDetail));
    }

    [Fact]
    public void ParseDrivers_UsesDriverSourcesAndFlagsGenericDrivers()
    {
        // Three device entries go in. Only two come back, because one entry is left out of the
        // result.
        const string raw = """
            [{"DeviceName":"Realtek PCIe GbE Family Controller","Manufacturer":"Realtek","DriverProviderName":"Realtek","DriverVersion":"10.68","IsSigned":true},
             {"DeviceName":"Microsoft Visual C++ Runtime","DriverProviderName":"Microsoft"},
             {"DeviceName":"Standard SATA AHCI Controller","Manufacturer":"Standard SATA AHCI Controller","DriverProviderName":"Microsoft","IsSigned":true}]
            """;
        // The only driver source is for vendor "Realtek", so only the Realtek entry can receive an
        // official download URL.
        var scanner = NewScanner(new DriverSourceItem { Vendor = "Realtek", OfficialUrl = "https://www.realtek.com/Download" });

        var drivers = Invoke<List<DriverReviewItem>>(scanner, "ParseDrivers", raw);

        Assert.Equal(2, drivers.Count);
        Assert.Equal(("https://www.realtek.com/Download", "Correcto", "Firmado"), (drivers[0].OfficialUrl, drivers[0].Status, drivers[0].Signature));
        // The second kept entry gets no matched source, so it is marked for manual review.
        Assert.Equal(("Revisar", "Revisar manualmente"), (drivers[1].Status, drivers[1].RecommendedVersion));
        // Text with no JSON in it gives an empty list rather than an exception.
        Assert.Empty(Invoke<List<DriverReviewItem>>(scanner, "ParseDrivers", "no json here"));
    }

    [Fact]
    public void SharedJsonHelpers_ReadMissingSectionsAsEmptyAndCutThePayload()
    {
        using var document = JsonDocument.Parse("""{"One":{"Flag":true}}""");
        var root = document.RootElement;

        // Child on a missing property, then First, ends at an Undefined element instead of
        // throwing.
        Assert.Equal(JsonValueKind.Undefined, SystemScanner.First(SystemScanner.Child(root, "Missing")).ValueKind);
        // Text renders a JSON boolean as "True" and gives an empty string for a missing property.
        Assert.Equal(("True", ""), (SystemScanner.Text(SystemScanner.Child(root, "One"), "Flag"), SystemScanner.Text(root, "Missing")));
        // The payload is cut from the first bracket to its matching close, dropping the text
        // around it.
        Assert.Equal("[1]", SystemScanner.ExtractJsonPayload("noise [1] tail"));
        // When the closing bracket comes before the opening one, no payload exists and "{}" is
        // returned.
        Assert.Equal("{}", SystemScanner.ExtractJsonPayload("] no payload ["));
    }

    [Fact]
    public void NumbersSentAsTextDoNotDependOnTheUserCulture()
    {
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        // es-CL uses a comma as the decimal separator, so a culture-dependent parse of "3.5" would
        // not give 3.5.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("es-CL");
        try
        {
            using var document = JsonDocument.Parse("""{"Size":"3.5"}""");
            Assert.Equal(3.5, SystemScanner.Number(document.RootElement, "Size"));
        }
        finally
        {
            // The previous culture is restored in finally, so later tests on this thread are not
            // left running under es-CL.
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }
}
