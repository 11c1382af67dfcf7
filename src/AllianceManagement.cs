/*
 * Links two clans into one stored alliance and reports whether a clan's alliance has reached the
 * configured size. Alliances live in Database.ClanAlliances, keyed by the owning clan's GUID
 * string. Each set holds that owner plus its allies, and it is created with the owner already in
 * it before anything is added.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using ProjectM;
using VAMP.Services;
using CrimsonAlliance.Structs;
using VAMP.Utilities;
using ProjectM.Network;
using CrimsonAlliance;
using VAMP;
using Stunlock.Core;
using Guid = Il2CppSystem.Guid;

public static class AllianceManagement
{
    /// <summary>
    /// Does nothing when no clan has that name; otherwise saves, even when the set was already
    /// full and nothing was added.
    /// </summary>
    public static void HandleClanAlliance(User owner, string targetClanName)
    {
        Entity allyClan = ClanService.GetAllWithName(targetClanName).FirstOrDefault();
        if (allyClan.Equals(Entity.Null)) return;
        Guid ownerClanGuid = owner.ClanEntity._Entity.Read<ClanTeam>().ClanGuid;

        InitializeAllianceIfNeeded(ownerClanGuid);
        HandleAllianceAddition(allyClan, ownerClanGuid);

        Database.SaveClanAlliances();
    }

    private static void InitializeAllianceIfNeeded(Guid ownerClanGuid)
    {
        if (!Database.ClanAlliances.ContainsKey(ownerClanGuid.ToString()))
        {
            Database.ClanAlliances[ownerClanGuid.ToString()] = new HashSet<string> { ownerClanGuid.ToString() };
        }
    }

    private static void HandleAllianceAddition(Entity clanEntity, Guid ownerClanGuid)
    {
        var allianceSet = Database.ClanAlliances[ownerClanGuid.ToString()];

        // With MaxAllianceSize 3 the set grows {owner}, then {owner, A}, then {owner, A, B}. A
        // fourth clan is not added, because Count 3 is not below 3. Adding a GUID that is already
        // present changes nothing.
        if (allianceSet.Count < Settings.MaxAllianceSize.Value)
        {
            allianceSet.Add(clanEntity.Read<ClanTeam>().ClanGuid.ToString());
        }
    }

    public static bool IsAllianceFull(User owner)
    {
        Guid ownerClanGuid = owner.ClanEntity._Entity.Read<ClanTeam>().ClanGuid;

        // This is false when the clan owns no set yet. Only a set the clan owns counts, not one it
        // joined.
        return Database.ClanAlliances.ContainsKey(ownerClanGuid.ToString())
            && !(Database.ClanAlliances[ownerClanGuid.ToString()].Count < Settings.MaxAllianceSize.Value);
    }
}
