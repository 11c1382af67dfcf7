/*
 * Checks two effects of the raid window. Allies take no damage from each other unless the window
 * is open or friendly fire is overridden, and alliance changes are refused shortly before the
 * window opens. RaidTime sets the window relative to the current clock, and RaidWindow.IsActive is
 * checked directly against fixed times.
 */
using CrimsonAlliance;
using CrimsonAlliance.Structs;
using CrimsonAlliance.Systems;

/// <summary>Friendly fire between allies and the alliance lock around the raid window.</summary>
public class RaidTests : ServerTest
{
    private static string RaidTime(int startInMinutes, int endInMinutes) =>
        $"raidtime {DateTime.Now.AddMinutes(startInMinutes):HH:mm} {DateTime.Now.AddMinutes(endInMinutes):HH:mm}";

    [Fact]
    public void AlliesDoNotHurtEachOtherOutsideTheRaidWindowWithFriendlyFireOff()
    {
        Do("clan Red Alice Ann", "clan Blue Bob", "clan Green Gus", "player Pat");
        API.AddAlliance(Guid("Red"), Guid("Blue"));
        // With world friendly fire off, only the allied Blue member is spared; clanmates, other
        // clans and clanless players still take damage, and an empty result means no damage line
        // was printed.
        Settings.FriendlyFireWorld.Value = false;

        Assert.Equal("", Do("hit Alice Bob"));
        Assert.Equal("Ann took damage from Alice\n", Do("hit Alice Ann"));
        Assert.Equal("Gus took damage from Alice\n", Do("hit Alice Gus"));
        Assert.Equal("Pat took damage from Alice\n", Do("hit Alice Pat"));
        Assert.Equal("Bob took damage from Alice\n", Do(RaidTime(-5, 60), "hit Alice Bob"));

        Do(RaidTime(60, 120));
        Assert.Equal("", Do("hit Alice Bob"));
        API.OverrideFriendlyFire();
        Assert.Equal("Bob took damage from Alice\n", Do("hit Alice Bob"));
    }

    [Fact]
    public void AllianceChangesAreLockedAroundTheRaidWindow()
    {
        // A window ten minutes away already locks invites, while one forty minutes away does not;
        // listing is still allowed while locked.
        Do("clan Red Alice", "clan Blue Bob", RaidTime(10, 60));

        Assert.Equal("[to Alice] Alliance changes are locked around the raid window.\n", Do("say Alice .alliance invite clan Blue"));
        Assert.Equal("[to Bob] No clans in alliance.\n", Do("say Bob .alliance list"));
        Assert.Contains("You have invited Blue", Do(RaidTime(40, 60), "say Alice .alliance invite clan Blue"));
    }

    [Fact]
    public void TheWindowTakesItsBuffersAndRunsPastMidnight()
    {
        // The start is inclusive and the end exclusive, the window runs over midnight, and the
        // extra arguments widen it by minutes before the start and after the end.
        Do("raidtime 23:00 01:00");
        DateTime monday = new(2026, 12, 14);

        Assert.True(RaidWindow.IsActive(monday.AddHours(23)));
        Assert.True(RaidWindow.IsActive(monday.AddMinutes(30)));
        Assert.False(RaidWindow.IsActive(monday.AddHours(1)));
        Assert.False(RaidWindow.IsActive(monday.AddHours(22).AddMinutes(59)));
        Assert.True(RaidWindow.IsActive(monday.AddHours(22).AddMinutes(30), 30, 0));
        Assert.False(RaidWindow.IsActive(monday.AddHours(22).AddMinutes(29), 30, 0));
        Assert.True(RaidWindow.IsActive(monday.AddHours(1).AddMinutes(14), 0, 15));
        Assert.False(RaidWindow.IsActive(monday.AddHours(1).AddMinutes(15), 0, 15));
    }
}
