/*
 * Holds one pending alliance invitation between two clans: the inviting user and clan, and the
 * invited clan and its leader. It also builds the chat messages sent to each side when the invite
 * is sent, answered or expires.
 */
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using VAMP;
using VAMP.Utilities;

namespace CrimsonAlliance.Structs
{
    public class InviteRequest
    {
        public User Inviter { get; set; }
        public Entity InviterClanEntity { get; set; }
        public string InviterClanName { get; set; }

        public string InvitedClanName { get; set; }
        public User InvitedClanLeader { get; set; }
        public Entity InvitedClanEntity { get; set; }

        /// <summary>
        /// Set once when the object is created, so with InviteExpiration at 5 an invite made at
        /// 12:00 expires at 12:05, and later config changes do not move it.
        /// </summary>
        public DateTime ExpiresAt = DateTime.Now.AddMinutes(Settings.InviteExpiration.Value);

        public string ToInvitedString() => $"{Inviter.CharacterName} has invited you to join their alliance. Use \".alliance accept\" to join or \".alliance decline\" to reject.";
        public string ToInviterString() => $"You have invited {InvitedClanName} to join your alliance. The request was sent to their leader, {InvitedClanLeader.CharacterName}.";
        public string InvitedResponseAcceptedString() => $"You have accepted {Inviter.CharacterName}'s invitation to join their alliance.";
        public string InvitedResponseDeniedString() => $"You have declined {Inviter.CharacterName}'s invitation to join their alliance.";
        public string InviterResponseAcceptedString() => InvitedClanName + " has accepted the invitation to join your alliance.";
        public string InviterResponseDeniedString() => InvitedClanName + " has declined the invitation to join your alliance.";
        public string ToInvitedExpiredString() => $"Your invitation from {Inviter.CharacterName} to join an alliance has expired.";
        public string ToInviterExpiredString() => "Your invitation for " + InvitedClanName + " to join your alliance has expired.";

        public bool IsExpired()
        {
            // Strict comparison, so the invite still counts as live at the exact expiry instant.
            return ExpiresAt < DateTime.Now;
        }
    }
}
