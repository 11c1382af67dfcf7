/*
 * Intercepts chat before the game processes it and turns local messages beginning with ".a " into
 * alliance chat. Each matching message is sent as a system message to every player AllianceService
 * lists for the sender's clan, and then its event entity is destroyed. Other messages are left for
 * the game, since Prefix always returns true.
 */
using CrimsonAlliance.Services;
using CrimsonAlliance.Structs;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using VAMP;
using VAMP.Models;
using VAMP.Services;
using VAMP.Utilities;

namespace CrimsonLog.Hooks;

/// <summary>
/// Ordered before VampireCommandFramework's patch so ".a " messages are handled here first.
/// </summary>
[HarmonyPatch(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate))]
[HarmonyBefore("gg.deca.VampireCommandFramework")]
public static class ChatMessageSystem_Patch
{
    public static bool Prefix(ChatMessageSystem __instance)
    {
        var results = __instance.__query_661171423_0.ToEntityArray(Allocator.Temp);
        foreach(Entity entity in results)
        {
            var fromCharacter = __instance.EntityManager.GetComponentData<FromCharacter>(entity);
            var fromUser = __instance.EntityManager.GetComponentData<User>(fromCharacter.User);
            ChatMessageEvent chatMessageEvent = __instance.EntityManager.GetComponentData<ChatMessageEvent>(entity);

            if (chatMessageEvent.MessageText.Value.StartsWith(".a "))
            {
                // Only local chat is rerouted; ".a " typed in any other channel passes through
                // unchanged.
                if (chatMessageEvent.MessageType == ChatMessageType.Local)
                {
                    Player player = PlayerService.PlayerFromUser(fromUser);

                    // When the sender has no clan, the loop moves on, so the message stays as
                    // ordinary local chat.
                    if (player.Clan.Equals(Entity.Null))
                    {
                        continue;
                    }

                    List<User> onlineAlliancePlayers = CrimsonAlliance.API.GetAlliedPlayers(player.Clan).Select(x => x.Read<User>()).ToList();
                    if(onlineAlliancePlayers.Count <= 0)
                    {
                        EntityUtil.DestroyWithReason(entity);
                        ChatUtil.SystemSendUser(fromUser, "You do not have an alliance.");
                        continue;
                    }

                    // send message to all online allies
                    string message = chatMessageEvent.MessageText.Value;
                    // For ".a hello there", Substring(2) gives " hello there" and Trim leaves
                    // "hello there".
                    string slice = message.Substring(2).Trim();

                    // The colour comes from the AllianceChatColor setting and is inserted straight
                    // into a color tag.
                    ChatUtil.SystemSendUsers(onlineAlliancePlayers.ToArray(),
                        $"<color={CrimsonAlliance.Structs.Settings.AllianceChatColor.Value}>[Alliance] {player.FullName} {slice}</color>");
                    EntityUtil.DestroyWithReason(entity);
                }
            }
        }

        // The array is disposed after the loop, including when messages were skipped with
        // continue.
        results.Dispose();


        return true;
    }
}
