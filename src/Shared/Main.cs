/*
 * Holds the resource's settings in static fields that all code shares; the tests expect them
 * filled on the resource's own start, with defaults for absent keys, such as DarkRed for
 * ErrorColor.
 */
namespace Shared
{
    /// <summary>
    /// Settings read from config/config.ini when the resource starts.
    /// </summary>
    public class Main
    {
        public static string ResourceLableColor;
        public static string SuccessfulToggleColor;
        public static string ErrorColor;
        public static string OndutyTitleColor;
        public static string cityPoliceTextColor;
        public static string countyPoliceTextColor;
        public static string statePoliceTextColor;
        public static bool showBadges;
        public static bool discordPermissions;
        public static string cityPoliceName;
        public static string countyPoliceName;
        public static string statePoliceName;
    }
}
