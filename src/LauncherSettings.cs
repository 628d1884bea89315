namespace DORDEBEX.Launcher
{
    public class LauncherSettings
    {
        public string locale { get; set; }
        public string gamePath { get; set; }
        public string exeName { get; set; }
        public string args { get; set; }
        public string workDir { get; set; }
        public bool autoUpdate { get; set; }
        public string updateUrl { get; set; }
        public string noticeUrl { get; set; }
        public bool minimizeOnLaunch { get; set; }
        public bool? transcode { get; set; }
        public bool? coverSplash { get; set; }
        public int? coverSeconds { get; set; }
        public string title { get; set; }
        public string siteUrl { get; set; }
        public string discordUrl { get; set; }
        public string youtubeUrl { get; set; }

        public LauncherSettings()
        {
            this.locale = "zh-Hant";
            // Text options start empty rather than null, so a fresh instance holds no null
            // strings.
            this.gamePath = "";
            this.exeName = "";
            this.args = "";
            this.workDir = "";
            this.autoUpdate = true;
            this.updateUrl = "";
            this.noticeUrl = "";
            this.minimizeOnLaunch = true;
            // These three start as null rather than false or zero, so a value never set stays
            // distinguishable from one explicitly turned off.
            this.transcode = null;
            this.coverSplash = null;
            this.coverSeconds = null;
            this.title = "";
            this.siteUrl = "";
            this.discordUrl = "";
            this.youtubeUrl = "";
        }
    }
}
