// Stand-in for the Steam client: Steam runs only while STEAM_LANGUAGE names its language (english, schinese, ...).
using System;

namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid => !string.IsNullOrEmpty(SteamApps.GameLanguage);
    }

    public static class SteamApps
    {
        public static string GameLanguage => Environment.GetEnvironmentVariable("STEAM_LANGUAGE");
    }
}
