/*
 * Plays the .alliance chat commands through a fresh server and checks the exact lines each player
 * is sent. Clans are built with Do, and the first name listed is the one the replies treat as
 * leader; commands are then typed as local chat. Each reply line starts with its addressee in
 * brackets, so the assertions show who was told what and who was not.
 */
using CrimsonAlliance;
using CrimsonAlliance.Structs;
using CrimsonAlliance.Systems;

/// <summary>The .alliance commands, typed in local chat as the start sends them.</summary>
public class CommandTests : ServerTest
{
    /// <summary>
    /// Red's leader invites clan Blue by name, and several tests start from this invite.
    /// </summary>
    private const string Invite = "say Alice .alliance invite clan Blue";

    [Fact]
    public void InviteReachesTheInvitedLeader()
    {
        Do("clan Red Alice", "clan Blue Bea Bob");

        // Blue has two members, but only the first is sent the request and nothing mentions the
        // second, so an invite reaches the leader alone.
        string printed = Do(Invite);
        Assert.Contains("[to Alice] You have invited Blue to join your alliance. The request was sent to their leader, Bea.", printed);
        Assert.Contains("[to Bea] Alice has invited you to join their alliance. Use \".alliance accept\"", printed);
        Assert.DoesNotContain("Bob", printed);
    }

    [Fact]
    public void DeclineThenAcceptFormsTheAllianceAndSavesIt()
    {
        Do("clan Red Alice", "clan Blue Bob", Invite);
        string printed = Do("say Bob .alliance decline");
        Assert.Contains("[to Bob] You have declined Alice's invitation to join their alliance.", printed);
        Assert.Contains("[to Alice] Blue has declined the invitation to join your alliance.", printed);
        // A declined invite leaves no alliance stored and does not block the next invite below.
        Assert.Empty(Database.ClanAlliances);

        // Inviting by player name targets that player's clan, as the accept reply names Blue.
        printed = Do("say Alice .alliance invite player Bob", "say Bob .alliance accept");
        Assert.Contains("[to Bob] You have accepted Alice's invitation to join their alliance.", printed);
        Assert.Contains("[to Alice] Blue has accepted the invitation to join your alliance.", printed);
        // No frame runs before this read, so the alliance is saved when the invite is accepted,
        // and the answered invite leaves the open list.
        Assert.Contains(Guid("Blue"), File.ReadAllText(Database.AllianceFile));
        Assert.Empty(AllianceInvites.Open);
    }

    [Fact]
    public void AnUnansweredInviteExpiresWithEachSideToldItsOwnText()
    {
        Do("clan Red Alice", "clan Blue Bob", Invite);
        // Moving the expiry into the past lets the next frame treat the invite as lapsed.
        AllianceInvites.Open[0].ExpiresAt = DateTime.Now.AddSeconds(-1);

        string printed = TenSecondsLater();
        Assert.Contains("[to Alice] Your invitation for Blue to join your alliance has expired.", printed);
        Assert.Contains("[to Bob] Your invitation from Alice to join an alliance has expired.", printed);
        Assert.Empty(AllianceInvites.Open);
    }

    [Fact]
    public void ListShowsTheClansOrTheOnlineMembersOfAnAlliance()
    {
        Do("clan Red Alice Ann", "clan Blue Bob", "clan Green Gus");
        API.AddAlliance(Guid("Red"), Guid("Blue"));

        // A GUID that matches no clan is slipped into Red's set; the list still shows only Red and
        // Blue, so such entries are skipped.
        Database.ClanAlliances[Guid("Red")].Add(System.Guid.NewGuid().ToString());
        Assert.Equal("[to Bob] <color=green>Red</color>, <color=green>Blue</color>\n", Do("say Bob .alliance list"));
        // Naming a clan lets an outsider see that alliance's members, one line per clan.
        string printed = Do("say Gus .alliance list clan Blue");
        Assert.Contains("<color=#309CB7>Alice</color><color=#b7309c> [A]</color>, <color=#309CB7>Ann</color>\n", printed);
        Assert.Contains("<color=#309CB7>Bob</color><color=#b7309c> [C]</color>\n", printed);
    }

    [Fact]
    public void LeaveTakesTheClanOutOfItsAlliance()
    {
        Do("clan Red Alice", "clan Blue Bob");
        API.AddAlliance(Guid("Red"), Guid("Blue"));

        string printed = Do("say Bob .alliance leave");
        Assert.Contains("[to Alice] Clan Blue has left the alliance.", printed);
        Assert.Contains("[to Bob] Your clan has left the alliance.", printed);
        Assert.Empty(Database.ClanAlliances);
    }

    [Fact]
    public void TheOwnerKicksAClanAndTheRestAreToldWhich()
    {
        // Raised so two clans fit beside the owner. The plugin is shared across tests and
        // ServerTest resets friendly fire but not this setting, so the finally block puts back 2.
        Settings.MaxAllianceSize.Value = 3;
        try
        {
            Do("clan Red Alice", "clan Blue Bob", "clan Green Gus");
            API.AddAlliance(Guid("Red"), Guid("Blue"));
            API.AddAlliance(Guid("Red"), Guid("Green"));

            string printed = Do("say Alice .alliance kick Green");
            Assert.Contains("[to Bob] Clan Green has been kicked from the alliance.", printed);
            Assert.Contains("[to Gus] Your clan has been kicked from the alliance.", printed);
            Assert.False(API.AreAllied(new(Guid("Red")), new(Guid("Green"))));
            Assert.True(API.AreAllied(new(Guid("Red")), new(Guid("Blue"))));
        }
        finally
        {
            Settings.MaxAllianceSize.Value = 2;
        }
    }

    [Fact]
    public void AnOptedOutLeaderIsNotInvitedAndTheOptOutIsSaved()
    {
        Do("clan Red Alice", "clan Blue Bob");

        Assert.Contains("[to Bob] You will no longer receive alliance invites.", Do("say Bob .alliance toggleinvites"));
        Assert.Contains("[to Alice] The leader of Blue does not accept alliance invites.", Do(Invite));
        // The opt-out file is read only after a frame eleven seconds on, which gives the save time
        // to happen.
        TenSecondsLater();
        Assert.Contains("2", File.ReadAllText(Database.DisabledFile));
    }

    [Fact]
    public void MistakesAreRefusedWithAReason()
    {
        Do("clan Red Alice Ann", "clan Blue Bob", "clan Green Gus");
        (string Action, string Reply)[] cases =
        [
            ("say Alice .alliance invite", "[to Alice] You must specify whether you're targeting a clan or a player."),
            ("say Alice .alliance invite clan", "[to Alice] Missing name of target clan"),
            ("say Alice .alliance invite clan Nobody", "[to Alice] Clan not found."),
            ("say Alice .alliance invite player Nobody", "[to Alice] Target player could not be found."),
            ("say Ann .alliance invite clan Blue", "[to Ann] Only your clan's leader or officers can do that."),
            ("say Alice .alliance invite clan Red", "[to Alice] You cannot invite your own clan."),
            ("say Bob .alliance accept", "[to Bob] You have no alliance invite to answer."),
            ("say Bob .alliance kick Red", "[to Bob] Only the clan that owns an alliance can kick."),
            ("say Bob .alliance leave", "[to Bob] You do not have an alliance."),
        ];
        // Equality with a single line, not Contains, shows each refusal is sent only to the player
        // who typed it.
        foreach (var (action, reply) in cases) Assert.Equal(reply + "\n", Do(action));

        // These cases need an open invite or a formed alliance first. At the default size of two,
        // Red and Blue fill their alliance, and only the owning clan may invite.
        Do(Invite);
        Assert.Equal("[to Gus] Blue already has an open alliance invite.\n", Do("say Gus .alliance invite clan Blue"));
        Do("say Bob .alliance accept");
        Assert.Equal("[to Gus] Blue is already in an alliance.\n", Do("say Gus .alliance invite clan Blue"));
        Assert.Equal("[to Alice] Your alliance is full.\n", Do("say Alice .alliance invite clan Green"));
        Assert.Equal("[to Bob] Only the clan that owns your alliance can invite.\n", Do("say Bob .alliance invite clan Green"));
    }
}
