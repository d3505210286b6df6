/*
 * Keeps the latest ban data the server sent for room entry, game chat and lobby chat in static
 * fields, and decides from an expiry timestamp whether a ban is still in force. UpdateFrom parses
 * a flat JSON object with JsonUtility into FlatMetadata. Every successful parse rebuilds all three
 * entries, so a scope absent from the newest response becomes null. IsActive reads the stored
 * expiry as UTC and compares it with the current UTC time. The two Format helpers write timestamps
 * in the same layout, one hour and one day ahead.
 */
using System;
using System.Globalization;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Client-side record of a single ban (room entry, game chat or lobby chat) as reported by the server.
    /// </summary>
    internal class BanInfo
    {
        public string Expires;   // "yyyyMMdd HH:mm:ss" form
        public string Created;
        public string Login;
        public string Reason;
    }

    /// <summary>
    /// Parses the flat metadata json of a server response (metadata_banRoomEntry_*/metadata_banChatGame_*/
    /// metadata_banChatLobby_*) into a small client-side store, and answers "is this ban still in force right now?".
    /// </summary>
    internal static class PlayerBanState
    {
        /// <summary>
        /// Shared by the formatters and IsActive, so every timestamp those helpers produce can be
        /// read back by IsActive.
        /// </summary>
        private const string TimestampFormat = "yyyyMMdd HH:mm:ss";

        /// <summary>
        /// null means the last parsed response carried no expiry for that scope. UpdateFrom
        /// replaces these fields; it does not merge into them.
        /// </summary>
        internal static BanInfo RoomEntry;
        internal static BanInfo ChatGame;
        internal static BanInfo ChatLobby;

        internal static string FormatExpiresOneHourFromNow()
        {
            // Uses UTC to match IsActive's AssumeUniversal parse, so a value made here reads back
            // as active for exactly one hour.
            DateTime expires = DateTime.UtcNow.AddHours(1);
            return expires.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        internal static string FormatExpiresOneDayFromNow()
        {
            DateTime expires = DateTime.UtcNow.AddDays(1);
            return expires.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>True if <paramref name="ban"/> is non-null, has an expires value, and that value is still in the future.</summary>
        internal static bool IsActive(BanInfo ban)
        {
            if (ban == null || string.IsNullOrEmpty(ban.Expires))
            {
                return false;
            }
            // AssumeUniversal reads the zone-less string as UTC, and AdjustToUniversal keeps the
            // parsed result in UTC rather than converting it to local time. This keeps the
            // comparison with UtcNow like for like.
            if (!DateTime.TryParseExact(ban.Expires, TimestampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime expiresUtc))
            {
                return false;   // unparseable value - treat as "no usable ban info"
            }
            // An expiry equal to the current instant already counts as expired.
            return expiresUtc > DateTime.UtcNow;
        }

        internal static void UpdateFrom(string rawJson)
        {
            // Empty input leaves the previous ban state untouched. By contrast, a parsed response
            // without ban keys clears it.
            if (string.IsNullOrEmpty(rawJson))
            {
                return;
            }
            try
            {
                // Keys missing from the JSON stay null on the FlatMetadata object. Text that is
                // not JSON makes FromJson throw, which is logged below and leaves the old state in
                // place.
                FlatMetadata meta = JsonUtility.FromJson<FlatMetadata>(rawJson);
                if (meta == null)
                {
                    return;
                }
                RoomEntry = BuildBanInfo(meta.metadata_banRoomEntry_expires, meta.metadata_banRoomEntry_created,
                                         meta.metadata_banRoomEntry_login, meta.metadata_banRoomEntry_reason);
                ChatGame = BuildBanInfo(meta.metadata_banChatGame_expires, meta.metadata_banChatGame_created,
                                        meta.metadata_banChatGame_login, meta.metadata_banChatGame_reason);
                ChatLobby = BuildBanInfo(meta.metadata_banChatLobby_expires, meta.metadata_banChatLobby_created,
                                         meta.metadata_banChatLobby_login, meta.metadata_banChatLobby_reason);
            }
            catch (Exception ex)
            {
                CrashSafeLog.Write("PlayerBanState.UpdateFrom: failed to parse - " + ex.Message);
            }
        }

        private static BanInfo BuildBanInfo(string expires, string created, string login, string reason)
        {
            // An entry without an expiry is dropped entirely, even when a login or reason is
            // present.
            if (string.IsNullOrEmpty(expires))
            {
                return null;
            }
            return new BanInfo { Expires = expires, Created = created, Login = login, Reason = reason };
        }

        // Flat, non-nested key layout, read with JsonUtility.FromJson<T>.
        [Serializable]
        private class FlatMetadata
        {
            public string metadata_banRoomEntry_expires;
            public string metadata_banRoomEntry_created;
            public string metadata_banRoomEntry_login;
            public string metadata_banRoomEntry_reason;

            public string metadata_banChatGame_expires;
            public string metadata_banChatGame_created;
            public string metadata_banChatGame_login;
            public string metadata_banChatGame_reason;

            public string metadata_banChatLobby_expires;
            public string metadata_banChatLobby_created;
            public string metadata_banChatLobby_login;
            public string metadata_banChatLobby_reason;
        }
    }
}
