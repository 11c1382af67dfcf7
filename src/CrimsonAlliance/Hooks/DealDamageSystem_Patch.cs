using CrimsonAlliance.Structs;
using CrimsonAlliance.Systems;
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;
using VAMP.Utilities;

namespace CrimsonAlliance.Hooks;

/// <summary>
/// Friendly fire: while it is off and the raid window isn't on, damage between players of two
/// allied clans is destroyed before the game applies it.
/// </summary>
[HarmonyPatch(typeof(DealDamageSystem), nameof(DealDamageSystem.OnUpdate))]
public static class DealDamageSystem_Patch
{
    public static void Prefix(DealDamageSystem __instance)
    {
        if (Settings.FriendlyFireWorld.Value || RaidWindow.IsActive(DateTime.Now)) return;

        var results = __instance._Query.ToEntityArray(Allocator.Temp);
        foreach (Entity entity in results)
        {
            DealDamageEvent damage = entity.Read<DealDamageEvent>();
            if (!damage.SpellSource.Has<EntityOwner>()) continue;
            Entity attackerClan = PlayerClan(damage.SpellSource.Read<EntityOwner>().Owner);
            Entity targetClan = PlayerClan(damage.Target);

            // Same clan, no clan or not allied: the damage is left to the game.
            if (!attackerClan.Has<ClanTeam>() || !targetClan.Has<ClanTeam>() || attackerClan.Equals(targetClan)) continue;
            if (API.AreAllied(attackerClan.Read<ClanTeam>().ClanGuid, targetClan.Read<ClanTeam>().ClanGuid))
            {
                EntityUtil.DestroyWithReason(entity);
            }
        }
        results.Dispose();
    }

    /// <summary>The clan of a player's character; Entity.Null for anything that isn't a player.</summary>
    private static Entity PlayerClan(Entity character) =>
        character.Has<PlayerCharacter>() ? character.Read<PlayerCharacter>().UserEntity.Read<User>().ClanEntity._Entity : Entity.Null;
}
