/*
 * Checks the persisted list kept by HistoryService in a temporary folder. It keeps the newest 1000
 * entries newest first, re-reads them from a new instance, exports them to a JSON file, and
 * recovers from an unreadable history.json.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class HistoryServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh folder, deleted in Dispose, so runs do not affect each
    /// other.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-history-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void KeepsTheNewestThousandNewestFirstAndExportsThem()
    {
        var service = new HistoryService(_folder);
        // After 1005 adds, Acción 5 through Acción 1004 remain and the five oldest are dropped.
        for (var i = 0; i < 1005; i++) service.Add("Salud", "Acción " + i, "Completado", "detalle");

        var latest = new HistoryService(_folder).ReadLatest(300);
        var exported = service.ExportToJson();

        Assert.Equal(300, latest.Count);
        Assert.Equal("Acción 1004", latest[0].Action);
        Assert.Equal("Acción 1003", latest[1].Action);
        Assert.Equal(1000, service.ReadLatest(5000).Count);
        Assert.Equal("Acción 5", service.ReadLatest(5000)[^1].Action);
        Assert.NotNull(exported);
        Assert.StartsWith(Path.Combine(_folder, "exports", "postfor-historial-"), exported);
        Assert.Contains("Acción 1004", File.ReadAllText(exported!));
    }

    [Fact]
    public void ABrokenFileReadsEmptyAndIsReplacedOnTheNextAdd()
    {
        Directory.CreateDirectory(_folder);
        // Unparseable content reads as empty, and the next Add rewrites the file with just that
        // entry.
        File.WriteAllText(Path.Combine(_folder, "history.json"), "[ roto");
        var service = new HistoryService(_folder);

        Assert.Empty(service.ReadLatest(10));
        service.Add("Configuración", "Buscar actualizaciones", "Completado", "PostFor está actualizado.");
        Assert.Equal("Buscar actualizaciones", Assert.Single(service.ReadLatest(10)).Action);
    }
}
