using CrimsonAlliance;
using CrimsonAlliance.Structs;
using CrimsonAlliance.Systems;
using ProjectM;
using Unity.Entities;
using VAMP.Services;
using VAMP.Utilities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One plugin, loaded as the start loads it, for the whole run; each test gets a new world, empty
/// data and the output of the actions it carries out.
/// </summary>
public abstract class ServerTest
{
    protected static readonly Plugin plugin;
    protected readonly GameServer server = new();
    private readonly StringWriter output = new();

    protected ServerTest()
    {
        Console.SetOut(output);
        File.Delete(Database.AllianceFile);
        File.Delete(Database.DisabledFile);
        Database.ClanAlliances.Clear();
        Database.Disabled.Clear();
        AllianceInvites.Open?.Clear();
        Settings.FriendlyFireWorld.Value = true;
    }

    static ServerTest()
    {
        plugin = GameServer.LoadPlugin();
        VAMP.Events.CoreLoaded();
    }

    /// <summary>What the action printed.</summary>
    protected string Printed(Action action)
    {
        output.GetStringBuilder().Clear();
        action();
        return output.ToString();
    }

    /// <summary>Carries out the start's actions and returns what they printed.</summary>
    protected string Do(params string[] actions) => Printed(() => Array.ForEach(actions, server.Do));

    /// <summary>Runs a server frame as if more than ten seconds had passed.</summary>
    protected string TenSecondsLater() => Printed(() => server.Update(DateTime.Now.AddSeconds(11)));

    protected static Entity Clan(string name) => ClanService.GetAllWithName(name).Single();

    protected static string Guid(string clan) => Clan(clan).Read<ClanTeam>().ClanGuid.ToString();
}
