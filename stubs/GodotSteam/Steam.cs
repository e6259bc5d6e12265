namespace GodotSteam
{
    public static class SteamStandin
    {
        public static void Register() { }
    }
}
