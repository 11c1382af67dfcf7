/*
 * Helper checks for the alliance chat commands: whether the sender may act for their clan, who
 * leads a clan, whether target arguments are well formed, and which clan a named player belongs
 * to. Failures are reported to the sender through ctx.Reply and returned as false or null.
 */
using VAMP;
using ProjectM;
using Unity.Entities;
using VAMP.Services;
using VAMP.Models;
using VAMP.Utilities;
using ProjectM.Network;
using VampireCommandFramework;
namespace CrimsonAlliance.Systems
{
    public static class AllianceValidation
    {
        public static bool CheckClanLeadership(ChatCommandContext ctx, Entity ownerClanEntity)
        {
            // A missing clan entity passes. Otherwise any ClanRole other than Member passes, and a
            // sender with no ClanRole component fails.
            if (ownerClanEntity.Equals(Entity.Null)) return true;
            if (!ctx.Event.SenderUserEntity.TryGetComponent(out ClanRole clanRole) ||
                clanRole.Value.Equals(ClanRoleEnum.Member))
            {
                return false;
            }

            return true;
        }

        public static int GetClanLeaderIndex(DynamicBuffer<ClanMemberStatus> clanBuffer)
        {
            for (int i = 0; i < clanBuffer.Length; i++)
            {
                var member = clanBuffer[i];
                // Returns the first Leader found, or -1 when no member holds that role.
                if (member.ClanRole.Equals(ClanRoleEnum.Leader))
                {
                    return i;
                }
            }
            return -1;
        }

        public static User GetClanLeader(Entity clan)
        {
            var clanBuffer = clan.ReadBuffer<ClanMemberStatus>();
            var leaderIndex = GetClanLeaderIndex(clanBuffer);
            // Expects SyncToUserBuffer to list users in the same order as ClanMemberStatus, and
            // the clan to have a Leader.
            return clan.ReadBuffer<SyncToUserBuffer>()[leaderIndex].UserEntity.Read<User>();
        }

        public static bool ValidateTargetInput(ChatCommandContext ctx, string target, string name)
        {
            // An empty target means none was given and passes. Otherwise the lowercased value must
            // be clan, player, c or p, so "P" is accepted, and a name must follow.
            if (string.IsNullOrEmpty(target)) return true;
            target = target.ToLower();
            if (target != "clan" && target != "player" && target != "c" && target != "p")
            {
                ctx.Reply("You must specify whether you're targeting a clan or a player.");
                return false;
            }

            if (string.IsNullOrEmpty(name))
            {
                ctx.Reply("Missing name of target " + target);
                return false;
            }
            return true;
        }

        public static string ResolvePlayerClanName(ChatCommandContext ctx, string playerName)
        {
            if (!PlayerService.TryFindByName(playerName, out Player targetPlayer))
            {
                ctx.Reply("Target player could not be found.");
                return null;
            }

            Entity targetUserEntity = targetPlayer.User;
            // Reads the clan's ClanTeam to get its display name; a clan entity without ClanTeam is
            // treated as not in a clan.
            if (targetUserEntity.Read<User>().ClanEntity._Entity.Has<ClanTeam>())
            {
                ClanTeam clanTeam = targetUserEntity.Read<User>().ClanEntity._Entity.Read<ClanTeam>();
                return clanTeam.Name.Value;
            }
            ctx.Reply("Target player is not in a clan.");
            return null;
        }
    }
}
