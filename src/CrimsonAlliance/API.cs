/*
 * Public entry points for other plugins to query and change alliances. Most of them read or write
 * Database.ClanAlliances directly, where each owner clan's GUID string maps to the set of GUID
 * strings in its alliance, owner included. The rest pass through to Plugin.AllianceService, which
 * exists only after Plugin.Loaded has run.
 */
using Stunlock.Core;
using ProjectM.Network;
using CrimsonAlliance.Services;
using CrimsonAlliance.Structs;
using System.Linq;
using Unity.Entities;
using ProjectM;
using System.Collections.Generic;
using VAMP;
using VAMP.Utilities;
using Guid = Il2CppSystem.Guid;

namespace CrimsonAlliance;
public static class API
{
    public static void OverrideFriendlyFire()
    {
        // The log line is written only when the setting was off before; either way the setting
        // ends up true.
        if (!Settings.FriendlyFireWorld.Value)
        {
            Plugin.LogInstance.LogInfo($"Another mod has overrided friendly fire.");
        }

        Settings.FriendlyFireWorld.Value = true;
    }

    public static bool AreAllied(Guid clanGuid1, Guid clanGuid2)
    {
        // A clan counts as allied with itself. Otherwise the two clans must share at least one
        // set, whichever clan owns it.
        if (clanGuid1 == clanGuid2) return true;

        return Database.ClanAlliances.Values.Any(set => set.Contains(clanGuid1.ToString()) && set.Contains(clanGuid2.ToString()));
    }

    public static void AddAlliance(string ownerClanGuid, string targetClanGuid)
    {
        // Ensure the owner clan has an alliance set
        if (!Database.ClanAlliances.ContainsKey(ownerClanGuid))
        {
            Database.ClanAlliances[ownerClanGuid] = new()
            {
                ownerClanGuid
            };
        }

        var allianceSet = Database.ClanAlliances[ownerClanGuid];

        var targetClanEntity = VAMP.Services.ClanService.GetByGUID(new Guid(targetClanGuid));

        // The target clan is looked up by GUID, and AllianceService decides whether and how it
        // joins.
        Plugin.AllianceService.AddClanToAlliance(targetClanEntity, allianceSet);
    }

    public static List<Entity> GetAlliedPlayers(Entity clanEntity) => Plugin.AllianceService.GetAllAllianceMembers(clanEntity);
    public static List<string> GetAllianceClanNames(Entity clanEntity) => Plugin.AllianceService.GetAllianceClanNames(clanEntity);

    public static HashSet<string> GetClanAlliance(string clanGuid) 
        => Database.ClanAlliances.TryGetValue(clanGuid, out var alliance) ? alliance : new();
    public static bool ValidateAllianceEligibility(Entity clanEntity, User leaderUser) 
        => Plugin.AllianceService.IsClanEligibleForAlliance(leaderUser, clanEntity.Read<ClanTeam>().Name.Value);
    public static bool HasMaxAllies(string clanGuid) 
        => Database.ClanAlliances.ContainsKey(clanGuid) && Database.ClanAlliances[clanGuid].Count >= Settings.MaxAllianceSize.Value;
    public static void RemoveAlliance(string ownerClanGuid, string targetClanGuid)
    {
        if (Database.ClanAlliances.TryGetValue(ownerClanGuid, out var alliance))
            alliance.Remove(targetClanGuid);
    }
}
