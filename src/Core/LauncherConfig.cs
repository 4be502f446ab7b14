using System;
using System.IO;

namespace BelleVel.Core
{
    /// <summary>
    /// Server addresses and the manifests' public key. Lines "Key=Value" in launcher.ini beside
    /// the exe override the defaults; without that file the defaults stand.
    /// </summary>
    public sealed class LauncherConfig
    {
        public const string FileName = "launcher.ini";

        public string LoginHost { get; set; } = "login.game-site.example";
        public int LoginPort { get; set; } = 2106;
        /// <summary>Folder URL of the client's manifest.txt, its .sig and files/.</summary>
        public string UpdateUrl { get; set; } = "https://update.game-site.example/client/";
        /// <summary>Folder URL of the launcher's manifest.txt, its .sig and launcher.exe.</summary>
        public string LauncherUpdateUrl { get; set; } = "https://update.game-site.example/launcher/";
        /// <summary>RSA public key as XML; no default, so nothing verifies until it is set.</summary>
        public string PublicKey { get; set; } = "";

        public LauncherConfig()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "LoginHost": LoginHost = value; break;
                    case "LoginPort": LoginPort = int.Parse(value); break;
                    case "UpdateUrl": UpdateUrl = value; break;
                    case "LauncherUpdateUrl": LauncherUpdateUrl = value; break;
                    case "PublicKey": PublicKey = value; break;
                }
            }
        }
    }
}
