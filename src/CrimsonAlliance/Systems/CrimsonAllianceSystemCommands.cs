using System.Collections.Generic;
using Unity.Entities;
using VampireCommandFramework;
using VAMP.Services;
using VAMP.Utilities;
using CrimsonAlliance.Structs;
using ProjectM.Network;
using System.Linq;
using ProjectM;
using CrimsonAlliance.Systems;
using VAMP;
using VAMP.Models;
using Guid = Il2CppSystem.Guid;

namespace CrimsonAlliance.Systems;

public static class AllianceInvites
{
    /// <summary>
    /// Created lazily; every public method calls InitNeeded before touching it.
    /// </summary>
    public static List<InviteRequest> Open;

    public static void InitNeeded()
    {
        if (Open == null)
        {
            Open = new();
        }
    }

    public static bool IsEligibleToSendInvite(User ownerId)
    {
        InitNeeded();
        // An inviter may hold only one open invite at a time.
        return !Open.Exists(x => x.Inviter == ownerId);
    }

    public static bool IsEligibleToReceiveInvite(string clanName)
    {
        InitNeeded();
        // A clan can receive only one open invite. Names are compared as exact strings.
        return !Open.Exists(x => x.InvitedClanName == clanName);
    }

    public static InviteRequest CreateInvite(User owner, Entity ownerClanEntity, string targetClanName, Entity targetClanEntity, User targetOwnerEntity)
    {
        InitNeeded();

        InviteRequest invite = new InviteRequest
        {
            Inviter = owner,
            InviterClanEntity = ownerClanEntity,
            InviterClanName = ownerClanEntity.Read<ClanTeam>().Name.Value.ToString(),

            InvitedClanName = targetClanName,
            InvitedClanLeader = targetOwnerEntity,
            InvitedClanEntity = targetClanEntity
        };

        Open.Add(invite);
        return invite;
    }

    public static void Cleanup()
    {
        InitNeeded();
        // ToList copies the expired invites first, so removing them from Open does not disturb the
        // enumeration.
        Open.Where(invite => invite.IsExpired())
            .ToList().ForEach(invite =>
            {
                // Inviter and invited leader receive the same expiry text.
                ChatUtil.SystemSendUser(invite.Inviter, invite.ToInvitedExpiredString());
                ChatUtil.SystemSendUser(invite.InvitedClanLeader, invite.ToInvitedExpiredString());
                Open.Remove(invite);
            });
    }
}

public static class AllianceMembership
{
    public static void ListPersonalAllianceClans(ChatCommandContext ctx, Dictionary<string, HashSet<string>> playerAlliances)
    {
        Guid ownerClan = ctx.Event.User.ClanEntity._Entity.Read<ClanTeam>().ClanGuid;
        string message = FormatClanList(GetClanAlliance(playerAlliances, ownerClan));

        ctx.Reply(message);
    }

    /// <summary>
    /// Checks the clan's own key first, then the first set containing it. The result is null if
    /// neither exists.
    /// </summary>
    private static HashSet<string> GetClanAlliance(Dictionary<string, HashSet<string>> alliances, Guid clanId)
    {
        if (!alliances.ContainsKey(clanId.ToString()))
        {
            return alliances.FirstOrDefault(a => a.Value.Contains(clanId.ToString())).Value;
        }
        return alliances[clanId.ToString()];
    }

    private static string FormatClanList(HashSet<string> clans)
    {
        // Prints the stored GUID strings, not clan names. A null or empty set prints the fallback
        // text.
        return clans != null && clans.Count > 0 ? string.Join(", ", clans.Select(clan => $"<color=green>{clan}</color>")) : "No clans in alliance.";
    }

    public static void ListAllianceClansByName(ChatCommandContext ctx, string name, Dictionary<string, HashSet<string>> playerAlliances)
    {
        // Takes the first clan with this name. With no match the default entity equals
        // Entity.Null.
        Entity clanEntity = ClanService.GetAllWithName(name).FirstOrDefault();
        if (!clanEntity.Equals(Entity.Null))
        {
            string ownerClanName = clanEntity.Read<ClanTeam>().Name.Value;
            Guid ownerClanGuid = clanEntity.Read<ClanTeam>().ClanGuid;

            // Only the first set containing the clan is shown, whether or not the clan owns it.
            var alliance = playerAlliances.FirstOrDefault(a => a.Value.Contains(ownerClanGuid.ToString()));

            if (alliance.Value != null)
            {
                string message = FormatAllianceDetails(alliance, playerAlliances);
                ctx.Reply(message);
            }
            else
            {
                ctx.Reply("No alliance found.");
            }
        }
        else
        {
            ctx.Reply("Clan not found.");
        }
    }

    private static string FormatAllianceDetails(KeyValuePair<string, HashSet<string>> alliance, Dictionary<string, HashSet<string>> playerAlliances)
    {
        string message = "\n";

        foreach (var clan in alliance.Value)
        {
            Entity clanEntity = ClanService.GetByGUID(new Guid(clan));

            // Clans with no online member are left out of the output entirely.
            if (PlayerService.GetCachedUsersOnline()
                .Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>())
                .Where(x => x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid == new Guid(clan)).ToList().Count == 0)
            {
                continue;
            }

            var membersStatuses = clanEntity.ReadBuffer<ClanMemberStatus>();
            // The leader index from ClanMemberStatus is reused as an index into SyncToUserBuffer,
            // so both buffers are expected to list members in the same order.
            int leaderIndex = AllianceValidation.GetClanLeaderIndex(membersStatuses);
            var syncBuffer = clanEntity.ReadBuffer<SyncToUserBuffer>();
            User leaderUser = syncBuffer[leaderIndex].UserEntity.Read<User>();

            message += FormatClanMemberList(clanEntity, clan, alliance.Key, leaderUser);
        }
        return message;
    }

    private static string FormatClanMemberList(Entity entity, string clan, string allianceKey, User leaderUser)
    {
        var clanTeam = entity.Read<ClanTeam>();
        string ownerClanName = clanTeam.Name.Value;
        string message = $"--- <color=#9cb730>{ownerClanName}</color> ---\n";

        var onlineMembers = PlayerService.GetCachedUsersOnline()
            .Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>())
            .Where(x => x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid == new Guid(clan)).ToList();

        return message + FormatMemberList(onlineMembers, clan, allianceKey, leaderUser);
    }

    private static string FormatMemberList(System.Collections.Generic.List<Entity> members, string clan, string allianceKey, User leaderUser)
    {
        string message = "";

        for (int i = 0; i < members.Count(); i++)
        {
            message += $"<color=#309CB7>{members[i].Read<User>().CharacterName}</color>";

            // [A] marks the leader of the clan that owns the alliance, and [C] marks the leaders
            // of other member clans.
            if (members[i].Read<User>() == leaderUser) message += clan == allianceKey ? "<color=#b7309c> [A]</color>" : "<color=#b7309c> [C]</color>";
            // Commas go between names only; none follows the last name.
            if (i != members.Count - 1) message += ", ";
        }

        return message + "\n";
    }
}
