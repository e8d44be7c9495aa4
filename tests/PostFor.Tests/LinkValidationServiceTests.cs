/*
 * Checks LinkValidationService.ValidateExactOfficialUrl. Exact HTTPS pages on an official domain
 * pass with an empty reason, and each refusal carries its own Spanish reason.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class LinkValidationServiceTests
{
    private readonly LinkValidationService _service = new();

    [Theory]
    [InlineData("https://www.nvidia.com/en-us/drivers/")]
    [InlineData("https://nvidia.custhelp.com/app/answers/detail/a_id/5165/~/nvidia-resizable-bar-firmware-update-tool")]
    public void OfficialPagesAreAccepted(string url)
    {
        var result = _service.ValidateExactOfficialUrl(url);

        Assert.True(result.IsValid);
        Assert.Equal("", result.Reason);
    }

    /// <summary>
    /// Refused cases cover null, plain HTTP, a lookalike domain, a download-site subdomain carrying
    /// an official name, and search pages detected by their query or fragment.
    /// </summary>
    [Theory]
    [InlineData(null, "La dirección está vacía.")]
    [InlineData("http://www.nvidia.com/en-us/drivers/", "Solo se aceptan direcciones HTTPS.")]
    [InlineData("https://evil-nvidia.com/drivers/", "El dominio evil-nvidia.com no es una fuente oficial reconocida.")]
    [InlineData("https://nvidia.softonic.com/", "El dominio nvidia.softonic.com es un sitio de descargas de terceros.")]
    [InlineData("https://www.intel.com/content/www/us/en/search.html?ws=text#q=wifi", "La dirección es una búsqueda, no una página exacta.")]
    [InlineData("https://www.realtek.com/Downloads?keyword=audio", "La dirección es una búsqueda, no una página exacta.")]
    public void OtherLinksAreRefusedWithAReason(string? url, string reason)
    {
        var result = _service.ValidateExactOfficialUrl(url);

        Assert.False(result.IsValid);
        Assert.Equal(reason, result.Reason);
    }
}
