/*
 * Tests for StartupEntryPolicy, which decides which startup entries, scheduled tasks and orphan
 * approvals are shown. Updaters are hidden unless they belong to a known app, system and script
 * entries are hidden, and unknown tasks or approvals appear only under specific keys.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class StartupEntryPolicyTests
{
    [Theory]
    [InlineData("OneDrive", @"C:\Program Files\Microsoft\OneDrive\OneDrive.exe /background", true)]
    [InlineData("Brave Update", @"C:\Apps\BraveUpdate.exe", false)]
    [InlineData("Steam Update", @"C:\Steam\steam.exe -silent", true)]
    [InlineData("Foo Updater", @"C:\Foo\foo.exe", false)]
    [InlineData("SecurityHealth", @"C:\Tools\SecurityHealthSystray.exe", false)]
    [InlineData("Mi script", "cmd.exe /c start.bat", false)]
    [InlineData("Mi app", @"C:\Apps\miapp.exe --tray", true)]
    [InlineData("Acceso", @"C:\Users\ana\Desktop\juego.lnk", true)]
    [InlineData("Vacío", "", false)]
    public void ConfiguredEntriesFollowTheExclusionOrder(string name, string command, bool shown)
    {
        // The rows fix the rule order. A known app is shown even with "Update" in its name, while
        // an unknown updater, a security tray entry, a cmd script and an empty command are hidden.
        // An unknown exe with arguments and a desktop shortcut are shown.
        Assert.Equal(shown, StartupEntryPolicy.ShouldIncludeConfiguredEntry(name, command));
    }

    [Fact]
    public void ScheduledTasksAndOrphanApprovalsShowOnlyKnownApps()
    {
        // Only a task belonging to a known app is shown. A system task path and an unknown user
        // task are hidden.
        Assert.True(StartupEntryPolicy.ShouldIncludeScheduledTask(@"\Discord Update", @"C:\Discord\Update.exe --processStart Discord.exe"));
        Assert.False(StartupEntryPolicy.ShouldIncludeScheduledTask(@"\Microsoft\Windows\Defrag", @"defrag.exe -c"));
        Assert.False(StartupEntryPolicy.ShouldIncludeScheduledTask(@"\Mi tarea", @"C:\Apps\tarea.exe"));

        Assert.True(StartupEntryPolicy.IsRelevantOrphanApproval("Spotify"));
        // An unknown name counts as relevant only when its approval lives under the StartupTasks
        // key, not under Run.
        Assert.True(StartupEntryPolicy.IsRelevantOrphanApproval("MiApp", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupTasks"));
        Assert.False(StartupEntryPolicy.IsRelevantOrphanApproval("MiApp", @"Software\Microsoft\Windows\CurrentVersion\Run"));
    }

    [Fact]
    public void UpdatersAreHiddenForEverySourceKind()
    {
        // An updater stays hidden even when its source kind is a known-app candidate. A known app
        // with an empty command is still shown.
        Assert.False(StartupEntryPolicy.ShouldIncludeInventoryEntry("GoogleUpdate", "chrome.exe", "KnownAppCandidate", ""));
        Assert.True(StartupEntryPolicy.ShouldIncludeInventoryEntry("Discord", "", "KnownAppCandidate", ""));
    }
}
