/*
 * Watches clan events on the server before the game's clan system handles them on each update. A
 * new clan whose name is already taken is refused, and a player leaving a clan is reported to the
 * alliance service. Prefix gathers the entities of four event queries and hands each one to Parse
 * with a label. Cancel tells the sender why the request failed and destroys it.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Clan;
using ProjectM.Network;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using VAMP.Services;
using VAMP.Utilities;

[HarmonyPatch(typeof(ClanSystem_Server), "OnUpdate")]
class ClanSystemServerPatch
{
    public static void Prefix(ClanSystem_Server __instance)
    {
        var entityQueries = new[]
        {
            (__instance._ClanInviteResponseQuery, "Response"),
            (__instance._KickRequestQuery, "Kick"),
            (__instance._CreateClanEventQuery, "Create"),
            (__instance._LeaveClanEventQuery, "Leave")
        };

        foreach (var query in entityQueries)
        {
            // The Temp array is disposed after each query's loop, so none of them outlives this
            // call.
            var entityArray = query.Item1.ToEntityArray(Allocator.Temp);
            foreach (var entity in entityArray)
            {
                Parse(entity, query.Item2);
            }
            entityArray.Dispose();
        }
    }

    static void Parse(Entity entity, string type)
    {
        var fromCharacter = entity.Read<FromCharacter>();
        var user = EntityUtil.Read<User>(fromCharacter.User);

        switch (type)
        {
            case "Response":
                break;

            case "Kick":
                break;

            case "Create":
                if (!VAMP.Core.EntityManager.Exists(entity))
                    break;

                var createClan = entity.Read<ClanEvents_Client.CreateClan_Request>();

                // If ClanService finds any existing clan with the same name, the request is
                // cancelled before ClanSystem_Server's update runs.
                if (ClanService.GetAllWithName(createClan.ClanName.Value).Count() > 0)
                {
                    Cancel(entity, $"Clan with the name \"{createClan.ClanName.Value}\" already exists. Please choose a different name.");
                    break;
                }
                break;

            case "Leave":
                var leaveClan = entity.Read<ClanEvents_Client.LeaveClan>();
                
                if (!VAMP.Core.EntityManager.Exists(entity))
                    break;

                Entity clanEntity = default;
                ClanTeam clanTeam;

                // The clan is looked up from the event's ClanId first. When that lookup fails, the
                // code falls back to the sender's current clan entity.
                if (CastleHeartService.TryGetByID(leaveClan.ClanId, ref clanEntity))                       
                {
                    clanTeam = clanEntity.Read<ClanTeam>();
                }
                else
                {
                    clanTeam = user.ClanEntity._Entity.Read<ClanTeam>();
                }

                CrimsonAlliance.Plugin.AllianceService.NotifyPlayerLeftClan(user, clanTeam);
                break;
        }
    }

    static void Cancel(Entity entity, string cancelReason)
    {
        var fromCharacter = VAMP.Core.EntityManager.GetComponentData<FromCharacter>(entity);
        // The reason is sent only to the user who made the request.
        ChatUtil.SystemSendUser(VAMP.Core.EntityManager.GetComponentData<User>(fromCharacter.User), cancelReason);
        EntityUtil.DestroyWithReason(entity);
    }
}
