/*
 * Keeps clan alliances in Database.ClanAlliances, where an owner clan's guid string maps to the
 * set of member guid strings, and clans are matched by ClanTeam.ClanGuid turned into a string.
 * Adding and removing change the set that callers pass in. Removing a clan so that one clan is
 * left disbands the alliance: members are told and the owner's entry is deleted. Lookups find the
 * set that holds a clan's guid and resolve each guid through ClanService, skipping guids that no
 * longer resolve. The player-left handlers check for online clanmates to decide whether to only
 * announce the departure or drop the clan from its alliance.
 */
using CrimsonAlliance.Structs;
using ProjectM;
using ProjectM.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using VAMP.Services;
using VAMP.Utilities;

namespace CrimsonAlliance.Services {
    public class AllianceService {
        /// <summary>
        /// Refuses once the set holds MaxAllianceSize guids; with a limit of 4 and four guids
        /// present it returns false. A guid already in the set leaves it unchanged, and the method
        /// still saves and returns true.
        /// </summary>
        public bool AddClanToAlliance(Entity clanEntity, HashSet<string> alliance) {
            if (alliance.Count >= Settings.MaxAllianceSize.Value) return false;
            string guid = clanEntity.Read<ClanTeam>().ClanGuid.ToString();
            alliance.Add(guid);
            Database.SaveClanAlliances();
            return true;
        }
        public bool RemoveClanFromAlliance(Entity clanEntity, HashSet<string> alliance) {
            string guid = clanEntity.Read<ClanTeam>().ClanGuid.ToString();
            return RemoveClanFromAlliance(guid, alliance);
        }
        public bool RemoveClanFromAlliance(string guid, HashSet<string> alliance) {
            // The owner is found by reference equality on the set, so the caller must pass the
            // very set stored in Database.ClanAlliances; with a copy the key is null and nothing
            // is disbanded.
            string allianceOwnerGuid = Database.ClanAlliances.FirstOrDefault(x => x.Value == alliance).Key;
            bool removed = alliance.Remove(guid);
            // if alliance count is 1, remove alliance
            if (removed && alliance.Count == 1) {
                if (allianceOwnerGuid != null) {
                    // If no clan has the owner's guid, FirstOrDefault yields Entity.Null, and the
                    // notification below then reaches nobody because GetAllAllianceMembers returns
                    // an empty list.
                    Entity clanEntity = ClanService.GetAll().FirstOrDefault(x => x.Read<ClanTeam>().ClanGuid.ToString() == allianceOwnerGuid);
                    // Members are notified before the entry is removed, because
                    // GetAllAllianceMembers finds the alliance through Database.ClanAlliances.
                    // Since the removed guid is already gone, only the remaining clan hears of it.
                    NotifyAllianceDisbaned(clanEntity);
                    Database.ClanAlliances.Remove(allianceOwnerGuid);
                    Database.SaveClanAlliances();
                }
            }
            return removed;
        }
        /// <summary>
        /// Gathers user entities from the SyncToUserBuffer of every clan in the alliance holding
        /// this clan, the clan itself included; returns an empty list for Entity.Null or a clan in
        /// no alliance.
        /// </summary>
        public List<Entity> GetAllAllianceMembers(Entity clanEntity) {
            List<Entity> users = [];
            if (clanEntity.Equals(Entity.Null)) { return users; }
            string clanGuid = clanEntity.Read<ClanTeam>().ClanGuid.ToString();
            // When no set holds the guid, FirstOrDefault returns a default pair whose Value is
            // null, which the next check catches.
            KeyValuePair<string, HashSet<string>> alliance = Database.ClanAlliances.FirstOrDefault(a => a.Value.Contains(clanGuid));
            if (alliance.Value != null) {
                foreach (var guid in alliance.Value) {
                    Entity e = ClanService.GetByGUID(new(guid));
                    if (e.Equals(Entity.Null)) { continue; }
                    DynamicBuffer<SyncToUserBuffer> db = e.ReadBuffer<SyncToUserBuffer>();
                    foreach (var member in db) {
                        Entity memberEntity = member.UserEntity;
                        if (!memberEntity.Equals(Entity.Null)) {
                            users.Add(memberEntity);
                        }
                    }
                }
            }
            return users;
        }
        /// <summary>
        /// The clan must exist under that name with leaderUser as its leader, and it must neither
        /// own an alliance nor sit in any alliance's set.
        /// </summary>
        public bool IsClanEligibleForAlliance(User leaderUser, string clanName) {
            // If no clan with that name is led by leaderUser, the clan is not eligible.
            Entity clanEntity = ClanService.GetAllWithName(clanName).FirstOrDefault(x => ClanService.GetClanLeader(x) == leaderUser);
            if (clanEntity.Equals(Entity.Null)) { return false; }
            Il2CppSystem.Guid guid = clanEntity.Read<ClanTeam>().ClanGuid;
            if (Database.ClanAlliances.ContainsKey(guid.ToString()) || Database.ClanAlliances.Values.Any(alliance => alliance.Contains(guid.ToString()))) { return false; }
            return true;
        }
        /// <summary>
        /// Names come back in the set's enumeration order and include the given clan's own name.
        /// </summary>
        public List<string> GetAllianceClanNames(Entity clanEntity) {
            List<string> clanNames = [];
            if (clanEntity.Equals(Entity.Null)) { return clanNames; }
            string clanGuid = clanEntity.Read<ClanTeam>().ClanGuid.ToString();
            KeyValuePair<string, HashSet<string>> alliance = Database.ClanAlliances.FirstOrDefault(a => a.Value.Contains(clanGuid));
            if (alliance.Value != null) {
                foreach (var guid in alliance.Value) {
                    Entity e = ClanService.GetByGUID(new(guid));
                    // As in GetAllAllianceMembers, clans whose guid no longer resolves are skipped.
                    if (e.Equals(Entity.Null)) { continue; }
                    clanNames.Add(e.Read<ClanTeam>().Name.Value);
                }
            }
            return clanNames;
        }
        /// <summary>
        /// Finds the clan by a linear scan comparing NetworkId. If no clan matches, nothing
        /// happens.
        /// </summary>
        public void NotifyPlayerLeftClan(User user, NetworkId clanId) {
            IEnumerable<Entity> clans = ClanService.GetAll();
            Entity clan = Entity.Null;
            foreach (var c in clans) {
                if (c.Read<NetworkId>().Equals(clanId)) {
                    clan = c;
                    break;
                }
            }
            if (!clan.Equals(Entity.Null)) {
                // Check if other clan members are online
                List<Entity> clanMembers = [.. PlayerService.GetCachedUsersOnline()
                .Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>())
                .Where(x => x.Read<User>().ClanEntity._Entity.Equals(clan))
                .Where(x => x.Read<User>().PlatformId != user.PlatformId)];
                // With any other member online the alliance only hears of the departure; otherwise
                // the now-empty clan is taken out of its alliance.
                if (clanMembers.Count > 0) {
                    foreach (var member in GetAllAllianceMembers(clan)) {
                        member.Read<User>().SystemSendUser($"{user.CharacterName} has left the alliance.");
                    }
                }
                else {
                    KeyValuePair<string, HashSet<string>> alliance = Database.ClanAlliances.FirstOrDefault(a => a.Value.Contains(clan.Read<ClanTeam>().ClanGuid.ToString()));
                    if (alliance.Value != null) {
                        // The stored set is passed on so RemoveClanFromAlliance can find its owner
                        // by reference.
                        RemoveClanFromAlliance(clan, alliance.Value);
                    }
                }
            }
        }
        /// <summary>
        /// Same decision as the NetworkId overload, but the clan is known only through a ClanTeam
        /// value, so clanmates are matched by ClanGuid. It returns early when the clan is in no
        /// alliance.
        /// </summary>
        public void NotifyPlayerLeftClan(User user, ClanTeam clanTeam) {
            Plugin.LogInstance.LogInfo($"NotifyPlayerLeftClan: {user.CharacterName} left {clanTeam.Name.Value}");
            List<Entity> clanMembers = [.. PlayerService.GetCachedUsersOnline()
            .Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>())
            .Where(x => x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid == clanTeam.ClanGuid)
            .Where(x => x.Read<User>().PlatformId != user.PlatformId)];
            Plugin.LogInstance.LogInfo($"NotifyPlayerLeftClan: Members Count: {clanMembers.Count}");
            // check if clan id is part of alliance
            if (!Database.ClanAlliances.Any(a => a.Value.Contains(clanTeam.ClanGuid.ToString()))) { return; }

            if (clanMembers.Count > 0) {
                Plugin.LogInstance.LogInfo($"NotifyPlayerLeftClan: Members left in clan. Not removing from alliance.");
                // The alliance is found through the first remaining clanmate's clan entity, since
                // no clan entity is at hand here.
                foreach (var member in GetAllAllianceMembers(clanMembers[0].Read<User>().ClanEntity._Entity)) {
                    member.Read<User>().SystemSendUser($"{user.CharacterName} has left the alliance.");
                }
            }
            else {
                Plugin.LogInstance.LogInfo($"NotifyPlayerLeftClan: No members left in clan. Removing from alliance.");
                KeyValuePair<string, HashSet<string>> alliance = Database.ClanAlliances.FirstOrDefault(a => a.Value.Contains(clanTeam.ClanGuid.ToString()));
                if (alliance.Value != null) {
                    // The string overload is used because only the guid is known here.
                    RemoveClanFromAlliance(clanTeam.ClanGuid.ToString(), alliance.Value);
                }
            }
        }
        public void NotifyClanLeftAlliance(Entity clanEntity, HashSet<string> alliance) {
            // Only users whose clan entity has ClanTeam are kept, so the later Read<ClanTeam>
            // calls in the filters find the component.
            List<Entity> users = [.. PlayerService.GetUsersOnline().Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>())];
            IEnumerable<Entity> allianceMembers = users.Where(x => alliance.Contains(x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid.ToString()));
            ClanTeam left = clanEntity.Read<ClanTeam>();
            foreach (var member in allianceMembers) {
                if (member.Has<User>()) {
                    member.Read<User>().SystemSendUser($"Clan {left.Name.Value} has left the alliance.");
                }
            }
            // Notify the clan that left
            foreach (var member in users.Where(x => x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid == left.ClanGuid)) {
                member.Read<User>().SystemSendUser($"Your clan has left the alliance.");
            }
        }
        /// <summary>
        /// Must run while the alliance entry still exists, since members are found through
        /// Database.ClanAlliances.
        /// </summary>
        public void NotifyAllianceDisbaned(Entity anyClan) {
            foreach (var member in GetAllAllianceMembers(anyClan)) {
                if (member.Has<User>()) {
                    member.Read<User>().SystemSendUser($"Your alliance has been disbanded.");
                }
            }
        }
        public void NotifyAllianceKicked(Entity leavingClan, Entity ownerEntity) {
            // Members are collected from the owner's alliance, so every online member of the
            // alliance is told which clan was kicked.
            List<Entity> members = GetAllAllianceMembers(ownerEntity);
            ClanTeam kicked = leavingClan.Read<ClanTeam>();
            foreach (var member in members) {
                if (member.Has<User>()) {
                    member.Read<User>().SystemSendUser($"Clan {kicked.Name.Value} has been kicked from the alliance.");
                }
            }
            // The kicked clan's members are told here. If the clan is still in the set, they also
            // get the message above.
            foreach (var member in PlayerService.GetUsersOnline().Where(x => x.Read<User>().ClanEntity._Entity.Has<ClanTeam>()).Where(x => x.Read<User>().ClanEntity._Entity.Read<ClanTeam>().ClanGuid == kicked.ClanGuid)) {
                member.Read<User>().SystemSendUser($"Your clan has been kicked from the alliance.");
            }
        }
    }
}
