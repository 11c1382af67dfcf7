// The stand-in game server: one world with the game's three patched systems, the loader's part in
// loading the plugin, and the start's actions (see README.md).
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CrimsonAlliance;
using ProjectM;
using ProjectM.Gameplay.Clan;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Unity.Entities;
using VAMP;

public class GameServer
{
    private readonly EntityManager world = Core.EntityManager = new();
    private readonly Dictionary<string, Entity> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Entity> characters = new(StringComparer.OrdinalIgnoreCase);
    private readonly ChatMessageSystem chat;
    private readonly ClanSystem_Server clans;
    private readonly DealDamageSystem damage;

    public GameServer()
    {
        chat = new(world);
        clans = new(world);
        damage = new(world);
        Core.ServerGameSettingsSystem = new();
    }

    /// <summary>The loader's part: the plugins registered, then the plugin made and loaded.</summary>
    public static Plugin LoadPlugin()
    {
        BepInPlugin[] loaded = [new("gg.deca.VampireCommandFramework", "VampireCommandFramework", "0.10.0"),
            new("VAMP", "VAMP", "1.0.0"), typeof(Plugin).GetCustomAttribute<BepInPlugin>()];
        foreach (BepInPlugin metadata in loaded) IL2CPPChainloader.Instance.Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata };
        Plugin plugin = new();
        plugin.Load();
        return plugin;
    }

    /// <summary>Carries out one action line, then runs the systems and the coroutines.</summary>
    public void Do(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case null:
                return;
            case "clan":
                Entity clan = ClanSystem_Server.Create(world, words[1], NewPlayer(words[2]));
                foreach (string member in words[3..]) ClanSystem_Server.Join(world, clan, NewPlayer(member), ClanRoleEnum.Member);
                break;
            case "player":
                NewPlayer(words[1]);
                break;
            case "say":
                Send(words[1], new ChatMessageEvent { MessageText = string.Join(' ', words[2..]), MessageType = ChatMessageType.Local });
                break;
            case "createclan":
                Send(words[1], new ClanEvents_Client.CreateClan_Request { ClanName = words[2] });
                break;
            case "leaveclan":
                Entity left = world.GetComponentData<User>(users[words[1]]).ClanEntity._Entity;
                Send(words[1], new ClanEvents_Client.LeaveClan { ClanId = world.GetComponentData<NetworkId>(left) });
                break;
            case "hit":
                Entity source = world.CreateEntity(new EntityOwner { Owner = characters[words[1]] });
                world.CreateEntity(new DealDamageEvent { Target = characters[words[2]], SpellSource = source });
                break;
            case "raidtime":
                TimeOnly start = TimeOnly.Parse(words[1], CultureInfo.InvariantCulture), end = TimeOnly.Parse(words[2], CultureInfo.InvariantCulture);
                ServerGameSettings settings = Core.ServerGameSettingsSystem._Settings;
                settings.CastleDamageMode = CastleDamageMode.TimeRestricted;
                settings.PlayerInteractionSettings.VSCastleWeekdayTime = settings.PlayerInteractionSettings.VSCastleWeekendTime =
                    new StartEndTimeData { StartHour = start.Hour, StartMinute = start.Minute, EndHour = end.Hour, EndMinute = end.Minute };
                break;
            case "wait":
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                break;
            default:
                Console.WriteLine($"Unknown action: {words[0]}");
                break;
        }
        Update(DateTime.Now);
    }

    /// <summary>One server frame: the systems in turn, then the coroutines due at <paramref name="now"/>.</summary>
    public void Update(DateTime now)
    {
        chat.OnUpdate();
        clans.OnUpdate();
        damage.OnUpdate();
        Core.RunCoroutines(now);
    }

    /// <summary>An online player: a user with no clan and its character.</summary>
    private Entity NewPlayer(string name)
    {
        Entity user = world.CreateEntity(new User { CharacterName = name, PlatformId = (ulong)users.Count + 1 }, new ClanRole());
        characters[name] = world.CreateEntity(new PlayerCharacter { UserEntity = user });
        return users[name] = user;
    }

    private void Send(string name, object request) => world.CreateEntity(new FromCharacter { User = users[name] }, request);
}
