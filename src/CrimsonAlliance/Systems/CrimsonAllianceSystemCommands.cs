/*
 * Chat commands under the alliance group, along with the invite tracker and listing helpers they
 * use. AllianceInvites keeps one static list of open invites shared by all players, with at most
 * one per inviting user and one per invited clan name. Invite adds to that list, Accept and
 * Decline take an entry out, and Cleanup drops expired entries. An accepted invite goes to
 * AllianceManagement, which links the clans in Database.ClanAlliances; Leave and Kick remove clans
 * through AllianceService, and List formats what is stored. Invite, Leave and Kick first check the
 * raid lock and the sender's clan role, while Accept checks only the lock.
 */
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
    /// Open stays null until InitNeeded runs, and every method here, as well as TakeInvite, calls
    /// InitNeeded before using it.
    /// </summary>
    public static List<InviteRequest> Open;

    public static void InitNeeded()
    {
        if (Open == null)
        {
            Open = new();
        }
    }

    public static bool IsEligibleToSendInvite(User owner)
    {
        InitNeeded();
        // User values are compared, so a player cannot send another invite while one they sent is
        // still in Open.
        return !Open.Exists(x => x.Inviter == owner);
    }

    public static bool IsEligibleToReceiveInvite(string clanName)
    {
        InitNeeded();
        // The match uses the exact clan name string. Invite passes the name as stored on the clan
        // entity, so differently typed names still match.
        return !Open.Exists(x => x.InvitedClanName == clanName);
    }

    public static InviteRequest CreateInvite(User owner, Entity ownerClanEntity, string targetClanName, Entity targetClanEntity, User targetLeader)
    {
        InitNeeded();

        // The inviter's clan name is copied when the invite is created, so later changes to the
        // clan are not reflected in the invite's messages.
        InviteRequest invite = new InviteRequest
        {
            Inviter = owner,
            InviterClanEntity = ownerClanEntity,
            InviterClanName = ownerClanEntity.Read<ClanTeam>().Name.Value,

            InvitedClanName = targetClanName,
            InvitedClanLeader = targetLeader,
            InvitedClanEntity = targetClanEntity
        };

        Open.Add(invite);
        return invite;
    }

    public static void Cleanup()
    {
        InitNeeded();
        // ToList takes a snapshot first, so removing entries from Open inside ForEach does not
        // change the sequence being walked. Both the inviter and the invited leader are told
        // before each entry is removed.
        Open.Where(invite => invite.IsExpired())
            .ToList().ForEach(invite =>
            {
                ChatUtil.SystemSendUser(invite.Inviter, invite.ToInviterExpiredString());
                ChatUtil.SystemSendUser(invite.InvitedClanLeader, invite.ToInvitedExpiredString());
                Open.Remove(invite);
            });
    }
}

public static class AllianceMembership
{
    public static void ListPersonalAllianceClans(ChatCommandContext ctx, Dictionary<string, HashSet<string>> playerAlliances)
    {
        Guid clanGuid = ctx.Event.User.ClanEntity._Entity.Read<ClanTeam>().ClanGuid;
        string message = FormatClanList(GetClanAlliance(playerAlliances, clanGuid));

        ctx.Reply(message);
    }

    internal static HashSet<string> GetClanAlliance(Dictionary<string, HashSet<string>> alliances, Guid clanId)
    {
        // A clan that owns a set gets that set. Otherwise it gets the first set that contains it,
        // or null when it is in none.
        if (!alliances.ContainsKey(clanId.ToString()))
        {
            return alliances.FirstOrDefault(a => a.Value.Contains(clanId.ToString())).Value;
        }
        return alliances[clanId.ToString()];
    }

    private static string FormatClanList(HashSet<string> clans)
    {
        // A null or empty set prints the fallback text; clans that no longer exist are skipped.
        return clans != null && clans.Count > 0 ? string.Join(", ", clans.Select(clan => ClanService.GetByGUID(new Guid(clan))).Where(clan => !clan.Equals(Entity.Null)).Select(clan => $"<color=green>{clan.Read<ClanTeam>().Name.Value}</color>")) : "No clans in alliance.";
    }

    public static void ListAllianceClansByName(ChatCommandContext ctx, string name, Dictionary<string, HashSet<string>> playerAlliances)
    {
        Entity clanEntity = ClanService.GetAllWithName(name).FirstOrDefault();
        if (!clanEntity.Equals(Entity.Null))
        {
            Guid clanGuid = clanEntity.Read<ClanTeam>().ClanGuid;

            // This finds the first set containing the clan, whether the clan owns it or joined it.
            // With no match, the result is a default pair whose Value is null.
            var alliance = playerAlliances.FirstOrDefault(a => a.Value.Contains(clanGuid.ToString()));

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

            // Clans with no member online are left out entirely. FormatClanMemberList repeats the
            // same online-member filter.
            if (PlayerService.GetCachedUsersOnline()
                .Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>())
                .Where(x => x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid == new Guid(clan)).ToList().Count == 0)
            {
                continue;
            }

            var membersStatuses = clanEntity.ReadBuffer<ClanMemberStatus>();
            // The leader's position in the ClanMemberStatus buffer is used as the index into
            // SyncToUserBuffer to find the leader's User.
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
        string clanName = clanTeam.Name.Value;
        string message = $"--- <color=#9cb730>{clanName}</color> ---\n";

        var onlineMembers = PlayerService.GetCachedUsersOnline()
            .Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>())
            .Where(x => x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid == new Guid(clan)).ToList();

        return message + FormatMemberList(onlineMembers, clan, allianceKey, leaderUser);
    }

    private static string FormatMemberList(List<Entity> members, string clan, string allianceKey, User leaderUser)
    {
        string message = "";

        for (int i = 0; i < members.Count; i++)
        {
            message += $"<color=#309CB7>{members[i].Read<User>().CharacterName}</color>";

            // The leader is tagged [A] when this clan's GUID equals the set's key, meaning it owns
            // the alliance, and [C] otherwise.
            if (members[i].Read<User>() == leaderUser) message += clan == allianceKey ? "<color=#b7309c> [A]</color>" : "<color=#b7309c> [C]</color>";
            // A comma follows every name except the last, so three members print as "a, b, c".
            if (i != members.Count - 1) message += ", ";
        }

        return message + "\n";
    }
}

[CommandGroup("alliance")]
public static class AllianceCommands
{
    [Command("invite", description: "Invites a clan to your alliance: .alliance invite <clan|c|player|p> <name>")]
    public static void Invite(ChatCommandContext ctx, string target = "", string name = "")
    {
        if (IsLocked(ctx)) return;
        if (string.IsNullOrEmpty(target))
        {
            ctx.Reply("You must specify whether you're targeting a clan or a player.");
            return;
        }
        // A "player" or "p" target is turned into that player's clan name. A null result means a
        // reply has already been sent.
        string clanName = ResolveClanName(ctx, target, name);
        if (clanName == null) return;
        Entity ownerClan = LeaderClan(ctx);
        if (ownerClan.Equals(Entity.Null)) return;

        User owner = ctx.Event.User;
        Entity targetClan = ClanService.GetAllWithName(clanName).FirstOrDefault();
        if (targetClan.Equals(Entity.Null))
        {
            ctx.Reply("Clan not found.");
            return;
        }
        // The name is replaced with the one stored on the clan, so the invite checks and the later
        // lookup in HandleClanAlliance use the game's own spelling.
        clanName = targetClan.Read<ClanTeam>().Name.Value;
        string ownerGuid = ownerClan.Read<ClanTeam>().ClanGuid.ToString();
        User targetLeader = AllianceValidation.GetClanLeader(targetClan);

        // The checks run from top to bottom, and the first one that applies gives the reply; null
        // means the invite may go ahead. The last check refuses a clan that owns no set but
        // appears in another clan's set, because it is a member rather than the owner.
        string refusal = targetClan.Equals(ownerClan) ? "You cannot invite your own clan."
            : Database.Disabled.Contains(targetLeader.PlatformId) ? $"The leader of {clanName} does not accept alliance invites."
            : !AllianceInvites.IsEligibleToSendInvite(owner) ? "You already have an open alliance invite."
            : !AllianceInvites.IsEligibleToReceiveInvite(clanName) ? $"{clanName} already has an open alliance invite."
            : AllianceManagement.IsAllianceFull(owner) ? "Your alliance is full."
            : !Plugin.AllianceService.IsClanEligibleForAlliance(targetLeader, clanName) ? $"{clanName} is already in an alliance."
            : !Database.ClanAlliances.ContainsKey(ownerGuid) && Database.ClanAlliances.Values.Any(a => a.Contains(ownerGuid)) ? "Only the clan that owns your alliance can invite."
            : null;
        if (refusal != null)
        {
            ctx.Reply(refusal);
            return;
        }

        // The invite is only recorded here; the alliance is not formed until the invited leader
        // accepts.
        InviteRequest invite = AllianceInvites.CreateInvite(owner, ownerClan, clanName, targetClan, targetLeader);
        ctx.Reply(invite.ToInviterString());
        targetLeader.SystemSendUser(invite.ToInvitedString());
    }

    [Command("accept", description: "Accepts the alliance invite sent to you.")]
    public static void Accept(ChatCommandContext ctx)
    {
        if (IsLocked(ctx)) return;
        // The invite is removed from Open before the alliance is formed, so it cannot be accepted
        // twice.
        InviteRequest invite = TakeInvite(ctx);
        if (invite == null) return;
        // HandleClanAlliance works from the clan read off the User stored in the invite, not from
        // the invite's InviterClanEntity.
        AllianceManagement.HandleClanAlliance(invite.Inviter, invite.InvitedClanName);
        ctx.Reply(invite.InvitedResponseAcceptedString());
        invite.Inviter.SystemSendUser(invite.InviterResponseAcceptedString());
    }

    [Command("decline", description: "Declines the alliance invite sent to you.")]
    public static void Decline(ChatCommandContext ctx)
    {
        // Unlike Accept, declining is not blocked by the raid lock.
        InviteRequest invite = TakeInvite(ctx);
        if (invite == null) return;
        ctx.Reply(invite.InvitedResponseDeniedString());
        invite.Inviter.SystemSendUser(invite.InviterResponseDeniedString());
    }

    [Command("list", description: "Lists your alliance's clans, or the online members of a clan's alliance: .alliance list [<clan|player> <name>]")]
    public static void List(ChatCommandContext ctx, string target = "", string name = "")
    {
        // With a target, the alliance containing the named clan is listed along with its online
        // members. Without a target, the sender's own alliance is listed by clan name.
        if (!string.IsNullOrEmpty(target))
        {
            string clanName = ResolveClanName(ctx, target, name);
            if (clanName != null) AllianceMembership.ListAllianceClansByName(ctx, clanName, Database.ClanAlliances);
        }
        else if (!ctx.Event.User.ClanEntity._Entity.Has<ClanTeam>()) ctx.Reply("You are not in a clan.");
        else AllianceMembership.ListPersonalAllianceClans(ctx, Database.ClanAlliances);
    }

    [Command("leave", description: "Takes your clan out of its alliance.")]
    public static void Leave(ChatCommandContext ctx)
    {
        if (IsLocked(ctx)) return;
        Entity clan = LeaderClan(ctx);
        if (clan.Equals(Entity.Null)) return;
        string guid = clan.Read<ClanTeam>().ClanGuid.ToString();
        // The first set that holds the clan's GUID is used, whether the clan owns that set or
        // joined it.
        HashSet<string> alliance = Database.ClanAlliances.Values.FirstOrDefault(a => a.Contains(guid));
        if (alliance == null)
        {
            ctx.Reply("You do not have an alliance.");
            return;
        }
        Plugin.AllianceService.RemoveClanFromAlliance(clan, alliance);
        Plugin.AllianceService.NotifyClanLeftAlliance(clan, alliance);
    }

    [Command("kick", description: "Removes a clan from the alliance your clan owns: .alliance kick <clan>")]
    public static void Kick(ChatCommandContext ctx, string clanName = "")
    {
        if (IsLocked(ctx)) return;
        Entity ownerClan = LeaderClan(ctx);
        if (ownerClan.Equals(Entity.Null)) return;
        // Only a clan whose own GUID is a key in ClanAlliances counts as an alliance owner here; a
        // clan that merely joined gets this reply.
        if (!Database.ClanAlliances.TryGetValue(ownerClan.Read<ClanTeam>().ClanGuid.ToString(), out HashSet<string> alliance))
        {
            ctx.Reply("Only the clan that owns an alliance can kick.");
            return;
        }
        Entity kicked = ClanService.GetAllWithName(clanName).FirstOrDefault();
        // An unknown name, the owner's own clan and a clan outside this set all get the same
        // reply.
        if (kicked.Equals(Entity.Null) || kicked.Equals(ownerClan) || !alliance.Contains(kicked.Read<ClanTeam>().ClanGuid.ToString()))
        {
            ctx.Reply("That clan is not in your alliance.");
            return;
        }
        Plugin.AllianceService.RemoveClanFromAlliance(kicked, alliance);
        Plugin.AllianceService.NotifyAllianceKicked(kicked, ownerClan);
    }

    [Command("toggleinvites", description: "Turns receiving alliance invites off or back on.")]
    public static void ToggleInvites(ChatCommandContext ctx)
    {
        ulong platformId = ctx.Event.User.PlatformId;
        // Remove returns true when the id was listed, which turns invites back on. When the id was
        // not listed, it is added and invites are refused.
        bool optedOut = !Database.Disabled.Remove(platformId);
        if (optedOut) Database.Disabled.Add(platformId);
        ctx.Reply(optedOut ? "You will no longer receive alliance invites." : "You will receive alliance invites again.");
    }

    /// <summary>
    /// With LockDuringRaidWindow on, alliance changes are refused, with a reply, from PreRaidBufferMins
    /// before the raid window to PostRaidBufferMins after it.
    /// </summary>
    private static bool IsLocked(ChatCommandContext ctx)
    {
        // When the lock setting is off, this returns false at once without consulting RaidWindow.
        if (!Settings.LockOperations.Value || !RaidWindow.IsActive(DateTime.Now, Settings.PreRaidBuffer.Value, Settings.PostRaidBuffer.Value)) return false;
        ctx.Reply("Alliance changes are locked around the raid window.");
        return true;
    }

    /// <summary>
    /// The clan named by a target and name, a player target resolving to their clan's name; null,
    /// with a reply, when the input or the player is wrong.
    /// </summary>
    private static string ResolveClanName(ChatCommandContext ctx, string target, string name)
    {
        if (!AllianceValidation.ValidateTargetInput(ctx, target, name)) return null;
        // The target is compared case-insensitively. Anything other than "player" or "p" that
        // ValidateTargetInput has accepted is treated as a clan name.
        return target.ToLower() is "player" or "p" ? AllianceValidation.ResolvePlayerClanName(ctx, name) : name;
    }

    /// <summary>The sender's clan when the sender may act for it; else Entity.Null, with a reply.</summary>
    private static Entity LeaderClan(ChatCommandContext ctx)
    {
        Entity clan = ctx.Event.User.ClanEntity._Entity;
        // The role check is done by AllianceValidation.CheckClanLeadership. Each failing branch
        // replies and then falls through to return Entity.Null.
        if (!clan.Has<ClanTeam>()) ctx.Reply("You are not in a clan.");
        else if (!AllianceValidation.CheckClanLeadership(ctx, clan)) ctx.Reply("Only your clan's leader or officers can do that.");
        else return clan;
        return Entity.Null;
    }

    /// <summary>Takes the sender's open invite out of AllianceInvites.Open; null, with a reply, when there is none.</summary>
    private static InviteRequest TakeInvite(ChatCommandContext ctx)
    {
        AllianceInvites.InitNeeded();
        // The sender's User is matched against InvitedClanLeader, so only the leader who was
        // invited can answer.
        InviteRequest invite = AllianceInvites.Open.FirstOrDefault(x => x.InvitedClanLeader == ctx.Event.User);
        if (invite == null) ctx.Reply("You have no alliance invite to answer.");
        else AllianceInvites.Open.Remove(invite);
        return invite;
    }
}
