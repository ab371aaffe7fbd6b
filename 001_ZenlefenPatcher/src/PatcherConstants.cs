namespace Zenlefen.Patcher
{
    /// <summary>
    /// File names of the patcher's programs that share its install folder.
    /// </summary>
    public static class PatcherConstants
    {
        public const string LAUNCHER_EXE = "ZenlefenLauncher.exe";
        public const string STEAM_LAUNCHER_EXE = "ZenlefenLauncherSteam.exe";
        public const string DIAG_EXE = "ZenlefenDiag.exe";
        public const string TRAY_EXE = "ZenlefenTray.exe";
    }
}
