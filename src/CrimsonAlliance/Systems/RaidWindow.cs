using ProjectM;
using VAMP;

namespace CrimsonAlliance.Systems
{
    /// <summary>
    /// The game server's castle raid hours, read from its settings: the weekday or weekend times
    /// when castle damage is time restricted, every hour when it is always on, none when never.
    /// </summary>
    public static class RaidWindow
    {
        private const int MinutesPerDay = 24 * 60;

        /// <summary>
        /// Whether <paramref name="now"/> is inside the window, widened by the buffers. A window whose
        /// end is not after its start runs past midnight; the start is inside, the end is not.
        /// </summary>
        public static bool IsActive(DateTime now, int preBufferMins = 0, int postBufferMins = 0)
        {
            ServerGameSettings settings = Core.ServerGameSettingsSystem._Settings;
            if (settings.CastleDamageMode != CastleDamageMode.TimeRestricted) return settings.CastleDamageMode == CastleDamageMode.Always;

            StartEndTimeData hours = now.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
                ? settings.PlayerInteractionSettings.VSCastleWeekendTime
                : settings.PlayerInteractionSettings.VSCastleWeekdayTime;
            int start = hours.StartHour * 60 + hours.StartMinute;
            int length = Modulo(hours.EndHour * 60 + hours.EndMinute - start) + preBufferMins + postBufferMins;
            return Modulo(now.Hour * 60 + now.Minute - start + preBufferMins) < length;
        }

        private static int Modulo(int minutes) => (minutes % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
    }
}
