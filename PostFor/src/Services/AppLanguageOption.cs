/*
 * Language choice pairing a code with a name that ToString shows.
 */
namespace PostFor.Services;

public sealed class AppLanguageOption
{
    public required string Code { get; init; }
    public required string DisplayName { get; init; }
    public override string ToString() => DisplayName;
}
