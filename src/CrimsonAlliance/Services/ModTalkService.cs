/*
 * Answers queries from other mods that arrive through ModTalk.MessageReceived, and constructing
 * the service subscribes its handler. The dispatcher returns false for unknown identifiers so
 * other handlers can take them. Each handler returns true for its own identifier and sends its
 * result through the optional callback. Missing or unparsable arguments, and any exception, yield
 * false or an empty array. Both handlers take a clan guid string from args[0] and look up its
 * alliance with AllianceMembership.GetClanAlliance over Database.ClanAlliances.
 */
using VAMP.Systems;
using Unity.Entities;
using ProjectM;
using ProjectM.Network;
using System;
using VAMP.Services;
using VAMP.Utilities;
using System.Collections.Generic;
using CrimsonAlliance.Structs;
using CrimsonAlliance.Systems;

namespace CrimsonAlliance.Services {
    internal class ModTalkService {
        public ModTalkService() {
            // Each constructed instance adds one more subscription, so one message would be
            // handled once per instance.
            ModTalk.MessageReceived += HandleModTalk;
        }

        private static bool HandleModTalk(string identifier, object[]? args = null, Action<object>? callback = null) {
            switch (identifier) {
                case "CrimsonAlliance.InAlliance":
                    return HandleInAlliance(args, callback);
                case "CrimsonAlliance.GetClans":
                    return HandleGetClans(args, callback);
                default:
                    return false; // Message not handled by this mod
            }
        }

        private static bool HandleInAlliance(object[]? args, Action<object>? callback) {
            if (args == null || args.Length == 0) {
                callback?.Invoke(false);
                return true;
            }

            try {
                string clanGuid = args[0].ToString();
                // The format is checked before an Il2CppSystem.Guid is built, so bad input gives
                // false instead of reaching the catch.
                if (!Guid.TryParse(clanGuid, out _)) {
                    callback?.Invoke(false);
                    return true;
                }

                var alliance = AllianceMembership.GetClanAlliance(Database.ClanAlliances, new Il2CppSystem.Guid(clanGuid));
                // A set holding only one clan counts as no alliance; a count of 1 gives false and
                // 2 gives true.
                bool inAlliance = alliance != null && alliance.Count > 1;
                
                callback?.Invoke(inAlliance);
                return true;
            }
            catch {
                callback?.Invoke(false);
                return true;
            }
        }

        private static bool HandleGetClans(object[]? args, Action<object>? callback) {
            if (args == null || args.Length == 0) {
                callback?.Invoke(new string[0]);
                return true;
            }

            try {
                string clanGuid = args[0].ToString();
                if (!Guid.TryParse(clanGuid, out _)) {
                    callback?.Invoke(new string[0]);
                    return true;
                }

                var alliance = AllianceMembership.GetClanAlliance(Database.ClanAlliances, new Il2CppSystem.Guid(clanGuid));
                if (alliance == null || alliance.Count == 0) {
                    callback?.Invoke(new string[0]);
                    return true;
                }

                var otherClanNames = new List<string>();
                string? firstClanName = null;
                
                // Get clan names from GUIDs
                foreach (var guid in alliance) {
                    // A failing lookup for one guid skips that clan and keeps the rest.
                    try {
                        Unity.Entities.Entity clanEntity = ClanService.GetByGUID(new Il2CppSystem.Guid(guid));
                        if (clanEntity.Equals(Unity.Entities.Entity.Null)) {
                            continue;
                        }
                        var clanTeam = clanEntity.Read<ClanTeam>();
                        string clanName = clanTeam.Name.Value;
                        
                        // The requesting clan or the owner, whichever comes first, goes first
                        if (firstClanName == null && (guid == clanGuid || Database.ClanAlliances.ContainsKey(guid))) {
                            firstClanName = clanName;
                        } else {
                            otherClanNames.Add(clanName);
                        }
                    } catch {
                        // Skip invalid clan entities
                        continue;
                    }
                }
                var clanNames = new List<string>();
                // If no clan qualified, only the other names are returned, in set order.
                if (!string.IsNullOrEmpty(firstClanName)) {
                    clanNames.Add(firstClanName);
                }
                clanNames.AddRange(otherClanNames);
                callback?.Invoke(clanNames.ToArray());
                return true;
            }
            catch {
                callback?.Invoke(new string[0]);
                return true;
            }
        }
    }
}
