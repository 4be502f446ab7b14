// Stand-in for the game's servers, which can't be had here; it listens on 127.0.0.1 only.
// The update server over HTTP: a signed manifest of a client folder and its files, and a signed
// manifest of a launcher file and version and that file. The login server: a TCP port that
// accepts connections. It makes its key pair at start and writes the launcher's settings file.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BelleVel.Stubs
{
    /// <summary>The update and login servers' stand-in, on 127.0.0.1.</summary>
    public sealed class StubServer : IDisposable
    {
        private const string FilesPrefix = "/client/files/";
        private readonly string _clientDir;
        private readonly string _launcherFile;
        private readonly string _launcherVersion;
        private readonly RSA _key = RSA.Create(2048);
        private readonly HttpListener _http = new HttpListener();
        private readonly TcpListener _login = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>The client manifest last served, which its .sig signs, so the folder is hashed once a check.</summary>
        private byte[] _clientManifest;

        /// <summary>
        /// Serves clientDir, and launcherFile as launcherVersion when given, and writes
        /// launcher.ini with these addresses and the public key into settingsDir.
        /// </summary>
        public StubServer(string clientDir, string settingsDir, string launcherFile = null, string launcherVersion = null)
        {
            _clientDir = Path.GetFullPath(clientDir);
            _launcherFile = launcherFile;
            _launcherVersion = launcherVersion;
            _login.Start();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            _http.Start();
            _ = AcceptLoginAsync();
            _ = ServeAsync();
            File.WriteAllLines(Path.Combine(settingsDir, "launcher.ini"), new[]
            {
                "LoginHost=127.0.0.1",
                "LoginPort=" + ((IPEndPoint)_login.LocalEndpoint).Port,
                "UpdateUrl=http://127.0.0.1:" + httpPort + "/client/",
                "LauncherUpdateUrl=http://127.0.0.1:" + httpPort + "/launcher/",
                "PublicKey=" + _key.ToXmlString(false),
            });
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: BelleVel.Stubs CLIENT_DIR SETTINGS_DIR [LAUNCHER_EXE VERSION]");
                Environment.Exit(2);
            }
            using (new StubServer(args[0], args[1], args.Length == 4 ? args[2] : null, args.Length == 4 ? args[3] : null))
            {
                Console.WriteLine("Serving " + args[0] + "; settings written to " + Path.Combine(args[1], "launcher.ini") + ". Ctrl+C stops.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _http.Close();
            _login.Stop();
            _key.Dispose();
        }

        private async Task AcceptLoginAsync()
        {
            try
            {
                while (true) (await _login.AcceptTcpClientAsync()).Dispose();
            }
            catch (Exception) { /* stopped */ }
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _http.GetContextAsync(); }
                catch (Exception) { return; /* stopped */ }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                try
                {
                    using (Stream body = Open(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)))
                    {
                        if (body == null) { response.StatusCode = 404; return; }
                        response.ContentLength64 = body.Length;
                        body.CopyTo(response.OutputStream);
                    }
                }
                catch (Exception) { /* the client went away */ }
            }
        }

        /// <summary>The body for a path, or null for 404.</summary>
        private Stream Open(string path)
        {
            bool launcher = _launcherFile != null;
            switch (path)
            {
                case "/client/manifest.txt": return new MemoryStream(_clientManifest = ClientManifest());
                case "/client/manifest.txt.sig": return new MemoryStream(Sign(_clientManifest ?? ClientManifest()));
                case "/launcher/manifest.txt": return launcher ? new MemoryStream(LauncherManifest()) : null;
                case "/launcher/manifest.txt.sig": return launcher ? new MemoryStream(Sign(LauncherManifest())) : null;
                case "/launcher/launcher.exe": return launcher ? File.OpenRead(_launcherFile) : null;
            }
            if (!path.StartsWith(FilesPrefix)) return null;
            string file = Path.GetFullPath(Path.Combine(_clientDir, path.Substring(FilesPrefix.Length)));
            return file.StartsWith(_clientDir + Path.DirectorySeparatorChar) && File.Exists(file) ? File.OpenRead(file) : null;
        }

        /// <summary>Lines "sha256 TAB size TAB path" of every file in the client folder, read now.</summary>
        private byte[] ClientManifest()
        {
            var text = new StringBuilder();
            foreach (string file in Directory.GetFiles(_clientDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string relative = Path.GetRelativePath(_clientDir, file).Replace('\\', '/');
                text.Append(Hash(file)).Append('\t').Append(new FileInfo(file).Length).Append('\t').Append(relative).Append('\n');
            }
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        private byte[] LauncherManifest()
        {
            return Encoding.UTF8.GetBytes(_launcherVersion + "\t" + new FileInfo(_launcherFile).Length + "\t" + Hash(_launcherFile));
        }

        private byte[] Sign(byte[] data)
        {
            return _key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        private static string Hash(string file)
        {
            using (FileStream input = File.OpenRead(file))
            {
                return Convert.ToHexString(SHA256.HashData(input));
            }
        }
    }
}
