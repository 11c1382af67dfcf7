// Stand-in for VAMP, the game server's modding library: the core (the world's EntityManager, the
// server settings, coroutines), its events and data folder, its clan, player and castle heart
// services over the stand-in world, the entity and chat helpers, and ModTalk between plugins.
using System.Collections;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using VAMP.Models;
using VAMP.Utilities;

namespace VAMP
{
    public static class Core
    {
        private static readonly List<IEnumerator> coroutines = [];

        public static EntityManager EntityManager { get; set; }
        public static ServerGameSettingsSystem ServerGameSettingsSystem { get; set; }

        /// <summary>Runs the coroutine up to its first yield; RunCoroutines resumes it.</summary>
        public static void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }

        /// <summary>Resumes each coroutine whose WaitForSeconds is due at <paramref name="now"/>.</summary>
        public static void RunCoroutines(DateTime now)
        {
            foreach (IEnumerator routine in coroutines.ToList())
            {
                if ((routine.Current is not WaitForSeconds wait || wait.Due <= now) && !routine.MoveNext()) coroutines.Remove(routine);
            }
        }
    }

    public static class Events
    {
        public static event Action OnCoreLoaded;

        public static void CoreLoaded() => OnCoreLoaded?.Invoke();
    }

    public static class FilePaths
    {
        /// <summary>The data folder of the current wipe, made when asked for.</summary>
        public static string WipeData => Directory.CreateDirectory(Path.Combine(BepInEx.Paths.ConfigPath, "VAMP", "WipeData")).FullName;
    }
}

namespace VAMP.Models
{
    public class Player(Entity user)
    {
        public Entity User => user;
        public Entity Clan => user.Read<ProjectM.Network.User>().ClanEntity._Entity;

        /// <summary>The character's name after its clan's, as "[Clan] Name".</summary>
        public string FullName => Clan.Has<ClanTeam>()
            ? $"[{Clan.Read<ClanTeam>().Name}] {user.Read<ProjectM.Network.User>().CharacterName}"
            : user.Read<ProjectM.Network.User>().CharacterName.Value;
    }
}

namespace VAMP.Services
{
    public static class ClanService
    {
        public static IEnumerable<Entity> GetAll() => Core.EntityManager.CreateEntityQuery(typeof(ClanTeam)).ToEntityArray(Allocator.Temp);

        public static IEnumerable<Entity> GetAllWithName(string name) =>
            GetAll().Where(c => c.Read<ClanTeam>().Name.Value.Equals(name, StringComparison.OrdinalIgnoreCase));

        public static Entity GetByGUID(Il2CppSystem.Guid guid) => GetAll().FirstOrDefault(c => c.Read<ClanTeam>().ClanGuid == guid);

        public static User GetClanLeader(Entity clan) => PlayerService.GetUsersOnline()
            .Where(u => u.Read<User>().ClanEntity._Entity == clan && u.Read<ClanRole>().Value == ClanRoleEnum.Leader)
            .Select(u => u.Read<User>()).FirstOrDefault();
    }

    public static class PlayerService
    {
        /// <summary>Every player of the stand-in world is online.</summary>
        public static IEnumerable<Entity> GetUsersOnline() => Core.EntityManager.CreateEntityQuery(typeof(User)).ToEntityArray(Allocator.Temp);

        public static IEnumerable<Entity> GetCachedUsersOnline() => GetUsersOnline();

        public static bool TryFindByName(string name, out Player player)
        {
            Entity user = GetUsersOnline().FirstOrDefault(u => u.Read<User>().CharacterName.Value.Equals(name, StringComparison.OrdinalIgnoreCase));
            player = user == Entity.Null ? null : new Player(user);
            return player != null;
        }

        public static Player PlayerFromUser(User user) => new(GetUsersOnline().FirstOrDefault(u => u.Read<User>().PlatformId == user.PlatformId));
    }

    public static class CastleHeartService
    {
        public static bool TryGetByID(NetworkId id, ref Entity castleHeart)
        {
            castleHeart = Core.EntityManager.CreateEntityQuery(typeof(CastleHeart), typeof(NetworkId)).ToEntityArray(Allocator.Temp)
                .FirstOrDefault(h => h.Read<NetworkId>() == id);
            return castleHeart != Entity.Null;
        }
    }
}

namespace VAMP.Utilities
{
    public static class EntityUtil
    {
        public static T Read<T>(this Entity entity) => Core.EntityManager.GetComponentData<T>(entity);

        public static bool Has<T>(this Entity entity) => Core.EntityManager.HasComponent<T>(entity);

        public static DynamicBuffer<T> ReadBuffer<T>(this Entity entity) => Core.EntityManager.GetBuffer<T>(entity);

        public static bool TryGetComponent<T>(this Entity entity, out T component)
        {
            bool has = entity.Has<T>();
            component = has ? entity.Read<T>() : default;
            return has;
        }

        public static void DestroyWithReason(Entity entity) => Core.EntityManager.DestroyEntity(entity);
    }

    public static class ChatUtil
    {
        /// <summary>A system message to one player, shown by the stand-in as "[to Name] message".</summary>
        public static void SystemSendUser(this User user, string message) => Console.WriteLine($"[to {user.CharacterName}] {message}");

        public static void SystemSendUsers(User[] users, string message)
        {
            foreach (User user in users) user.SystemSendUser(message);
        }
    }
}

namespace VAMP.Systems
{
    public delegate bool ModTalkHandler(string identifier, object[] args, Action<object> callback);

    public static class ModTalk
    {
        public static event ModTalkHandler MessageReceived;

        /// <summary>Offers the message to each handler in turn until one claims it; false when none does.</summary>
        public static bool SendMessage(string identifier, object[] args = null, Action<object> callback = null) =>
            MessageReceived?.GetInvocationList().Cast<ModTalkHandler>().Any(handler => handler(identifier, args, callback)) ?? false;
    }
}
