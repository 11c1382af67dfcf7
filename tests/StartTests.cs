/*
 * Covers start-up and unload, alliance chat, clan hooks, the API, ModTalk messages, saved data and
 * alliance rules. Run starts the GameServer assembly as a child dotnet process in a given folder,
 * writes an action script to its standard input and returns all it printed. The other tests use
 * the shared in-process plugin and set alliances up through API and Database directly.
 */
using System.Diagnostics;
using BepInEx.Configuration;
using CrimsonAlliance;
using CrimsonAlliance.Structs;
using ProjectM;
using ProjectM.Network;
using VAMP.Services;
using VAMP.Systems;
using VAMP.Utilities;

public class StartTests : ServerTest
{
    private static string Run(string folder, string actions)
    {
        // Using the folder as the working directory puts the config the child writes under it,
        // where the test reads it.
        ProcessStartInfo start = new("dotnet", typeof(GameServer).Assembly.Location)
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using Process server = Process.Start(start);
        server.StandardInput.Write(actions);
        server.StandardInput.Close();
        // Output is read to its end before waiting for exit, so a full pipe cannot stall the
        // child; a non-zero exit fails the test.
        string printed = server.StandardOutput.ReadToEnd();
        server.WaitForExit();
        Assert.Equal(0, server.ExitCode);
        return printed;
    }

    [Fact]
    public void StartWritesTheConfigHonoursItAndStopsWhenToggledOff()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string config = Path.Combine(folder, "BepInEx", "config", "CrimsonAlliance.cfg");

        // With no config yet, the first run writes defaults, and the .a reply shows the plugin is
        // active.
        string printed = Run(folder, "clan Red Alice\nsay Alice .a hi\n");
        Assert.Contains("CrimsonAlliance[1.0.0] loaded!", printed);
        Assert.Contains("[to Alice] You do not have an alliance.", printed);
        Assert.Contains("InviteExpiration = 5", File.ReadAllText(config));

        // The second run turns the mod off and sets an invite expiry of 0. The plugin then does
        // not load and the chat stays local, while the saved config shows 0 written back as 1 and
        // the missing MaxAllianceSize entry filled in.
        File.WriteAllText(config, "[General]\nToggleMod = false\n[Alliance]\nInviteExpiration = 0\n");
        printed = Run(folder, "clan Red Alice\nsay Alice .a hi\n");
        Assert.DoesNotContain("loaded!", printed);
        Assert.Contains("[Local] Alice: .a hi", printed);
        Assert.Contains("InviteExpiration = 1", File.ReadAllText(config));
        Assert.Contains("MaxAllianceSize = 2", File.ReadAllText(config));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void UnloadClearsTheConfigAndRemovesThePatches()
    {
        // Unloading the shared plugin must drop its config entries and stop taking alliance chat;
        // the finally block reloads it so later tests still have it.
        plugin.Unload();
        try
        {
            Assert.False(plugin.Config.TryGetEntry("General", "ToggleMod", out ConfigEntry<bool> _));
            Assert.Contains("[Local] Alice: .a hi", Do("clan Red Alice", "say Alice .a hi"));
        }
        finally
        {
            plugin.Load();
        }
    }

    [Fact]
    public void AllianceChatReachesEveryAlliedPlayer()
    {
        Do("clan Red Alice Ann", "clan Blue Bob", "clan Green Gus", "player Pat");
        API.AddAlliance(Guid("Red"), Guid("Blue"));

        // Alliance chat from a non-leader reaches the members of both clans, the sender included,
        // and is removed from local chat.
        string said = Do("say Ann .a hello all");
        foreach (string name in new[] { "Alice", "Ann", "Bob" })
            Assert.Contains($"[to {name}] <color=#e8515e>[Alliance] [Red] Ann hello all</color>", said);
        Assert.DoesNotContain("Gus", said);
        Assert.DoesNotContain("[Local]", said);

        // A clan without allies is told it has none, while a clanless player's message is left in
        // local chat.
        Assert.Equal("[to Gus] You do not have an alliance.\n", Do("say Gus .a hi"));
        Assert.Equal("[Local] Pat: .a hi\n", Do("say Pat .a hi"));
    }

    [Fact]
    public void CreatingAClanUnderATakenNameIsRefused()
    {
        Do("clan Red Alice", "player Pat", "player Pia");

        // Clan names must be unique: the refused creation leaves one Red, while a free name is
        // accepted.
        Assert.Contains("[to Pat] Clan with the name \"Red\" already exists.", Do("createclan Pat Red"));
        Do("createclan Pia Teal");
        Assert.Single(ClanService.GetAllWithName("Red"));
        Assert.Single(ClanService.GetAllWithName("Teal"));
    }

    [Fact]
    public void LeavingAClanTellsAlliesAndTheLastLeaverTakesTheClanOut()
    {
        Do("clan Red Alice", "clan Blue Bob Bea");
        API.AddAlliance(Guid("Red"), Guid("Blue"));

        // A member leaving is reported to allies; once the last member leaves, the two-clan
        // alliance is disbanded and removed from storage.
        Assert.Contains("[to Alice] Bea has left the alliance.", Do("leaveclan Bea"));
        Assert.Contains("[to Alice] Your alliance has been disbanded.", Do("leaveclan Bob"));
        Assert.Empty(Database.ClanAlliances);
    }

    [Fact]
    public void ApiAnswersForTheStoredAlliances()
    {
        Do("clan Red Alice", "clan Blue Bob", "clan Green Gus");
        string red = Guid("Red"), blue = Guid("Blue");
        User bob = ClanService.GetClanLeader(Clan("Blue"));
        // Eligibility depends on the user passed: the same clan is eligible with its own leader
        // but not with Red's, and it becomes ineligible once allied.
        Assert.True(API.ValidateAllianceEligibility(Clan("Blue"), bob));
        Assert.False(API.ValidateAllianceEligibility(Clan("Blue"), ClanService.GetClanLeader(Clan("Red"))));

        API.AddAlliance(red, blue);
        Assert.True(API.AreAllied(new(red), new(blue)));
        Assert.False(API.AreAllied(new(red), new(Guid("Green"))));
        Assert.True(API.HasMaxAllies(red));
        Assert.Equal(new[] { red, blue }.Order(), API.GetClanAlliance(red).Order());
        Assert.Equal(["Alice", "Bob"], API.GetAlliedPlayers(Clan("Blue")).Select(u => u.Read<User>().CharacterName.Value).Order());
        Assert.Equal(["Blue", "Red"], API.GetAllianceClanNames(Clan("Red")).Order());
        API.GetClanAlliance(red).Add(System.Guid.NewGuid().ToString());
        Assert.Equal(["Blue", "Red"], API.GetAllianceClanNames(Clan("Red")).Order());
        Assert.False(API.ValidateAllianceEligibility(Clan("Blue"), bob));

        API.RemoveAlliance(red, blue);
        Assert.False(API.AreAllied(new(red), new(blue)));
    }

    [Fact]
    public void ModTalkAnswersThroughTheCallback()
    {
        Do("clan Red Alice", "clan Blue Bob", "clan Green Gus");
        API.AddAlliance(Guid("Red"), Guid("Blue"));
        List<object> answers = [];

        // SendMessage returns true for a message name the plugin handles and false otherwise; the
        // unknown message adds no answer, as seven answers are expected from seven known sends.
        Assert.True(ModTalk.SendMessage("CrimsonAlliance.InAlliance", [Guid("Red")], answers.Add));
        ModTalk.SendMessage("CrimsonAlliance.InAlliance", [Guid("Blue")], answers.Add);
        ModTalk.SendMessage("CrimsonAlliance.InAlliance", [Guid("Green")], answers.Add);
        ModTalk.SendMessage("CrimsonAlliance.InAlliance", ["Red"], answers.Add);
        ModTalk.SendMessage("CrimsonAlliance.GetClans", [Guid("Red")], answers.Add);
        ModTalk.SendMessage("CrimsonAlliance.GetClans", [Guid("Blue")], answers.Add);
        ModTalk.SendMessage("CrimsonAlliance.GetClans", ["Red"], answers.Add);
        Assert.False(ModTalk.SendMessage("Other.Message", [Guid("Red")], answers.Add));

        // InAlliance is true for either member and false for an unallied clan or a name that is
        // not a GUID; GetClans gives the same names in the same order from either member and an
        // empty array for a non-GUID.
        object[] expected = [true, true, false, false, new[] { "Red", "Blue" }, new[] { "Red", "Blue" }, Array.Empty<string>()];
        Assert.Equal(expected, answers);
    }

    [Fact]
    public void DataIsSavedAndLoadedAndADamagedFileStartsEmpty()
    {
        Do("clan Red Alice", "clan Blue Bob");
        API.AddAlliance(Guid("Red"), Guid("Blue"));
        Database.Disabled.Add(7);
        TenSecondsLater();
        // The disabled list is written on a later frame as an indented JSON array.
        Assert.Equal("[\n  7\n]", File.ReadAllText(Database.DisabledFile).ReplaceLineEndings("\n"));

        Database.ClanAlliances.Clear();
        Database.Disabled.Clear();
        // Constructing a Database reloads both files into the static collections cleared above; a
        // file that fails to parse leaves the alliances empty.
        new Database();
        Assert.True(API.AreAllied(new(Guid("Red")), new(Guid("Blue"))));
        Assert.Equal([7ul], Database.Disabled);

        File.WriteAllText(Database.AllianceFile, "{ damaged");
        new Database();
        Assert.Empty(Database.ClanAlliances);
    }

    [Fact]
    public void AllianceRules()
    {
        Do("clan Red Alice", "clan Blue Bob", "clan Green Gus");
        string red = Guid("Red"), blue = Guid("Blue"), green = Guid("Green");
        API.AddAlliance(red, blue);

        // The owner counts toward MaxAllianceSize, so a third clan does not fit in two.
        Assert.False(Plugin.AllianceService.AddClanToAlliance(Clan("Green"), Database.ClanAlliances[red]));

        // Clans in two different sets that share a member are not allied.
        API.AddAlliance(green, blue);
        Assert.True(API.AreAllied(new(green), new(blue)));
        Assert.False(API.AreAllied(new(red), new(green)));

        // A two-clan alliance that loses a clan is disbanded.
        Database.ClanAlliances.Remove(green);
        // Green's own set was removed first so that, once Red's set is disbanded, no alliance is
        // left for the empty check below.
        Assert.Contains("[to Alice] Your alliance has been disbanded.", Printed(() =>
            Plugin.AllianceService.RemoveClanFromAlliance(blue, Database.ClanAlliances[red])));
        Assert.Empty(Database.ClanAlliances);

        // An alliance with a clan that no longer exists is not started.
        AllianceManagement.HandleClanAlliance(ClanService.GetClanLeader(Clan("Red")), "Gone");
        Assert.Empty(Database.ClanAlliances);
    }
}
