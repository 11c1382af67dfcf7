// Stand-in for the game server's own types (ProjectM): users, clans, chat, clan requests, damage
// and the castle raid hours, with the three systems the plugin patches. Each system's OnUpdate does
// the game's plain part for the events left to it, then destroys them.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM.Network
{
    public record struct NetworkedEntity
    {
        public Entity _Entity;
    }

    public record struct User
    {
        public NetworkedEntity ClanEntity;
        public FixedString64Bytes CharacterName;
        public ulong PlatformId;
    }

    public readonly record struct NetworkId(int Index);

    public struct FromCharacter
    {
        public Entity User;
    }

    public struct SyncToUserBuffer
    {
        public Entity UserEntity;
    }

    public enum ChatMessageType { Local }

    public struct ChatMessageEvent
    {
        public FixedString512Bytes MessageText;
        public ChatMessageType MessageType;
    }

    public enum InviteRequestResponse { Accept, Reject }

    public static class ClanEvents_Client
    {
        public struct ClanInviteResponse
        {
            public InviteRequestResponse Response;
        }

        public struct CreateClan_Request
        {
            public FixedString64Bytes ClanName;
        }

        public struct LeaveClan
        {
            public NetworkId ClanId;
        }
    }
}

namespace ProjectM
{
    public struct ClanTeam
    {
        public FixedString64Bytes Name;
        public Il2CppSystem.Guid ClanGuid;
    }

    public enum ClanRoleEnum { Member, Officer, Leader }

    public struct ClanRole
    {
        public ClanRoleEnum Value;
    }

    public struct ClanMemberStatus
    {
        public ClanRoleEnum ClanRole;
    }

    public struct CastleHeart { }

    public struct PlayerCharacter
    {
        public Entity UserEntity;
    }

    public struct EntityOwner
    {
        public Entity Owner;
    }

    public struct DealDamageEvent
    {
        public Entity Target;
        public Entity SpellSource;
    }

    public enum CastleDamageMode { Never, Always, TimeRestricted }

    public struct StartEndTimeData
    {
        public int StartHour, StartMinute, EndHour, EndMinute;
    }

    public class PlayerInteractionSettings
    {
        public StartEndTimeData VSCastleWeekdayTime, VSCastleWeekendTime;
    }

    public class ServerGameSettings
    {
        public CastleDamageMode CastleDamageMode = CastleDamageMode.Never;
        public PlayerInteractionSettings PlayerInteractionSettings = new();
    }

    public class ServerGameSettingsSystem
    {
        public ServerGameSettings _Settings = new();
    }

    public class ChatMessageSystem(EntityManager entityManager)
    {
        public EntityManager EntityManager => entityManager;
        public EntityQuery __query_661171423_0 = entityManager.CreateEntityQuery(typeof(ChatMessageEvent), typeof(FromCharacter));

        /// <summary>Delivers the chat messages left to it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            foreach (Entity message in __query_661171423_0.ToEntityArray(Allocator.Temp))
            {
                User sender = entityManager.GetComponentData<User>(entityManager.GetComponentData<FromCharacter>(message).User);
                Console.WriteLine($"[Local] {sender.CharacterName}: {entityManager.GetComponentData<ChatMessageEvent>(message).MessageText}");
                entityManager.DestroyEntity(message);
            }
        }
    }
}

namespace ProjectM.Gameplay.Clan
{
    public class ClanSystem_Server(EntityManager entityManager)
    {
        public EntityQuery _ClanInviteResponseQuery = entityManager.CreateEntityQuery(typeof(FromCharacter), typeof(ClanEvents_Client.ClanInviteResponse));
        public EntityQuery _KickRequestQuery; // the stand-in raises no kick requests
        public EntityQuery _CreateClanEventQuery = entityManager.CreateEntityQuery(typeof(FromCharacter), typeof(ClanEvents_Client.CreateClan_Request));
        public EntityQuery _LeaveClanEventQuery = entityManager.CreateEntityQuery(typeof(FromCharacter), typeof(ClanEvents_Client.LeaveClan));

        /// <summary>Makes the clans asked for by clanless players and takes leavers out of their clans.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            foreach (Entity request in _CreateClanEventQuery.ToEntityArray(Allocator.Temp))
            {
                Entity user = entityManager.GetComponentData<FromCharacter>(request).User;
                if (!entityManager.Exists(entityManager.GetComponentData<User>(user).ClanEntity._Entity))
                    Create(entityManager, entityManager.GetComponentData<ClanEvents_Client.CreateClan_Request>(request).ClanName.Value, user);
                entityManager.DestroyEntity(request);
            }
            foreach (Entity request in _LeaveClanEventQuery.ToEntityArray(Allocator.Temp))
            {
                Leave(entityManager, entityManager.GetComponentData<FromCharacter>(request).User);
                entityManager.DestroyEntity(request);
            }
            // Invite responses are only destroyed here, so in this stub accepting an invite adds
            // no one to a clan, whereas in the game an accepted invite makes the player join the
            // inviting clan.
            foreach (Entity response in _ClanInviteResponseQuery.ToEntityArray(Allocator.Temp)) entityManager.DestroyEntity(response);
        }

        /// <summary>A clan's Guid comes from its name, so a clan made again keeps its saved alliances.</summary>
        public static Entity Create(EntityManager entityManager, string name, Entity leader)
        {
            Il2CppSystem.Guid guid = new(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))));
            Entity clan = entityManager.CreateEntity(new ClanTeam { Name = name, ClanGuid = guid },
                new DynamicBuffer<ClanMemberStatus>(), new DynamicBuffer<SyncToUserBuffer>());
            entityManager.SetComponentData(clan, new NetworkId(clan.Index));
            Join(entityManager, clan, leader, ClanRoleEnum.Leader);
            return clan;
        }

        /// <summary>Both member buffers list the members in the same order.</summary>
        public static void Join(EntityManager entityManager, Entity clan, Entity userEntity, ClanRoleEnum role)
        {
            entityManager.GetBuffer<ClanMemberStatus>(clan).Add(new ClanMemberStatus { ClanRole = role });
            entityManager.GetBuffer<SyncToUserBuffer>(clan).Add(new SyncToUserBuffer { UserEntity = userEntity });
            SetClan(entityManager, userEntity, clan, role);
        }

        /// <summary>An emptied clan is disbanded; a clan that loses its leader gets its first member as leader.</summary>
        private static void Leave(EntityManager entityManager, Entity userEntity)
        {
            Entity clan = entityManager.GetComponentData<User>(userEntity).ClanEntity._Entity;
            if (!entityManager.Exists(clan)) return;
            DynamicBuffer<SyncToUserBuffer> members = entityManager.GetBuffer<SyncToUserBuffer>(clan);
            DynamicBuffer<ClanMemberStatus> statuses = entityManager.GetBuffer<ClanMemberStatus>(clan);
            int index = members.ToList().FindIndex(m => m.UserEntity == userEntity);
            members.RemoveAt(index);
            statuses.RemoveAt(index);
            SetClan(entityManager, userEntity, Entity.Null, ClanRoleEnum.Member);
            if (members.Length == 0) entityManager.DestroyEntity(clan);
            else if (!statuses.Any(s => s.ClanRole == ClanRoleEnum.Leader))
            {
                statuses[0] = new ClanMemberStatus { ClanRole = ClanRoleEnum.Leader };
                entityManager.SetComponentData(members[0].UserEntity, new ClanRole { Value = ClanRoleEnum.Leader });
            }
        }

        private static void SetClan(EntityManager entityManager, Entity userEntity, Entity clan, ClanRoleEnum role)
        {
            User user = entityManager.GetComponentData<User>(userEntity);
            user.ClanEntity._Entity = clan;
            entityManager.SetComponentData(userEntity, user);
            entityManager.SetComponentData(userEntity, new ClanRole { Value = role });
        }
    }
}

namespace ProjectM.Gameplay.Systems
{
    public class DealDamageSystem(EntityManager entityManager)
    {
        public EntityQuery _Query = entityManager.CreateEntityQuery(typeof(DealDamageEvent));

        /// <summary>Applies the damage events left to it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            foreach (Entity damage in _Query.ToEntityArray(Allocator.Temp))
            {
                DealDamageEvent dealt = entityManager.GetComponentData<DealDamageEvent>(damage);
                Entity attacker = entityManager.GetComponentData<EntityOwner>(dealt.SpellSource).Owner;
                // This stub changes no health: each event left to it only prints the target's and
                // attacker's character names, whereas the game applies the damage to the target.
                Console.WriteLine($"{Name(dealt.Target)} took damage from {Name(attacker)}");
                entityManager.DestroyEntity(damage);
            }
        }

        private string Name(Entity character) =>
            entityManager.GetComponentData<User>(entityManager.GetComponentData<PlayerCharacter>(character).UserEntity).CharacterName.Value;
    }
}
