/*
 * Builds a temporary root with a "server" folder of three seeded random files and a new launcher
 * exe. It starts StubServer on that folder and reads the launcher.ini the stub writes. Each test
 * then drives ClientUpdater, SelfUpdater or LoginServerStatus against the stub and checks the
 * client folder on disk. xUnit creates the class anew for each test, so each test gets its own
 * root, key pair and ports. Dispose stops the stub and deletes the root.
 */
using System.Security.Cryptography;
using BelleVel.Core;
using BelleVel.Stubs;
using Xunit;

namespace BelleVel.Tests
{
    /// <summary>
    /// Core as the launcher calls it, against the stub over HTTP. The stub writes launcher.ini
    /// beside the test assembly, where new LauncherConfig() reads it, so these tests run one at a
    /// time in this one class.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance, so runs do not see one another's files.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("bellevel").FullName;
        private readonly string _server;
        private readonly string _client;
        private readonly string _newLauncher;
        private readonly StubServer _stub;
        private readonly LauncherConfig _cfg;

        public LauncherTests()
        {
            _server = Directory.CreateDirectory(Path.Combine(_root, "server")).FullName;
            _client = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
            // Fixed seeds make the contents repeatable. The three sizes total 800010 bytes, and
            // two of the files sit in subfolders to exercise '/' paths and folder creation.
            Write(_server, "system/L2.exe", 300000, 1);
            Write(_server, "maps/17_22.unr", 500000, 2);
            Write(_server, "readme.txt", 10, 3);
            _newLauncher = Write(_root, "new-launcher.exe", 1000, 4);
            // Must come before the LauncherConfig below, whose constructor reads the launcher.ini
            // this writes into AppContext.BaseDirectory.
            _stub = new StubServer(_server, AppContext.BaseDirectory, _newLauncher, "2.0");
            _cfg = new LauncherConfig();
        }

        public void Dispose()
        {
            _stub.Dispose();
            Directory.Delete(_root, true);
        }

        [Fact]
        public async Task FirstCheckDownloadsWhatIsMissingAndTheNextFindsItUpToDate()
        {
            // From an empty client every file is planned, and no errors come back.
            Assert.Empty(await CycleAsync(fullHash: false));
            AssertClientMatchesServer();
            Assert.True((await PlanAsync(fullHash: false)).UpToDate);
        }

        [Fact]
        public async Task RepairFindsADamagedFileThatTheQuickCheckPasses()
        {
            await CycleAsync(fullHash: false);
            string map = Path.Combine(_client, "maps", "17_22.unr");
            byte[] bytes = File.ReadAllBytes(map);
            // Flips one byte and keeps the length at 500000, so only the full hash can notice.
            bytes[1000] ^= 0xFF;
            File.WriteAllBytes(map, bytes);

            Assert.True((await PlanAsync(fullHash: false)).UpToDate);
            UpdatePlan repair = await PlanAsync(fullHash: true);
            Assert.Equal(new[] { "maps/17_22.unr" }, repair.Files.Select(f => f.Path));
            // The repair plans just that file, so the total is its 500000 bytes.
            Assert.Equal(bytes.Length, repair.BytesToDownload);
            Assert.Empty(await CycleAsync(fullHash: true));
            AssertClientMatchesServer();
        }

        [Fact]
        public async Task AManifestThatFailsItsSignatureIsRejectedAndNoFileChanges()
        {
            // A key from another pair, so the stub's signatures cannot verify.
            using (RSA other = RSA.Create(2048)) _cfg.PublicKey = other.ToXmlString(false);
            await Assert.ThrowsAsync<SignatureException>(() => CycleAsync(fullHash: false));
            await Assert.ThrowsAsync<SignatureException>(() => SelfUpdater.CheckAndDownloadAsync(_cfg, null, Path.Combine(_client, "BelleVel.Launcher.exe"), new Version(1, 0), CancellationToken.None));
            // An empty key is expected to reject the manifest as well.
            _cfg.PublicKey = "";
            await Assert.ThrowsAsync<SignatureException>(() => CycleAsync(fullHash: false));
            // Rejection happens in FetchManifestAsync, before any plan or download touches the
            // folder.
            Assert.Empty(Directory.GetFileSystemEntries(_client));
        }

        [Fact]
        public async Task ACancelledDownloadThrowsAndANewCycleFinishesIt()
        {
            var cts = new CancellationTokenSource();
            // Pauses once the first file is in place.
            var pause = new SyncProgress<DownloadProgress>(p => { if (p.FilePercent == 100) cts.Cancel(); });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CycleAsync(false, pause, cts.Token));

            UpdatePlan rest = await PlanAsync(fullHash: false);
            // Only the first file, "maps/17_22.unr" in ordinal order, landed; the other two
            // remain.
            Assert.Equal(2, rest.Files.Count);
            Assert.Empty(await CycleAsync(fullHash: false));
            AssertClientMatchesServer();
        }

        [Fact]
        public async Task AFileThatTheServerLacksOrSendsWrongIsAnErrorWhileTheOthersLand()
        {
            var updater = new ClientUpdater(_cfg, null);
            IList<ManifestFile> manifest = await updater.FetchManifestAsync(CancellationToken.None);
            // Changed after the manifest was fetched: the map now gets a 404, and readme.txt keeps
            // its 10-byte size but changes its hash.
            File.Delete(Path.Combine(_server, "maps", "17_22.unr"));
            File.WriteAllText(Path.Combine(_server, "readme.txt"), "0123456789");
            UpdatePlan plan = await updater.PlanAsync(manifest, _client, false, null, CancellationToken.None);

            IList<string> errors = await updater.ApplyAsync(plan, _client, null, CancellationToken.None);

            Assert.Collection(errors.OrderBy(e => e),
                e => Assert.StartsWith("maps/17_22.unr: ", e),
                e => Assert.StartsWith("readme.txt: ", e));
            // Only L2.exe is present; the failed files left neither a target nor a ".part".
            Assert.Equal(new[] { Path.Combine(_client, "system", "L2.exe") }, Directory.GetFiles(_client, "*", SearchOption.AllDirectories));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server, "system", "L2.exe")), File.ReadAllBytes(Path.Combine(_client, "system", "L2.exe")));
        }

        [Fact]
        public async Task ALocalDiskFailureThrowsIOException()
        {
            // A file named "maps" blocks the folder that the download needs.
            File.WriteAllText(Path.Combine(_client, "maps"), "a file where a folder must be");
            await Assert.ThrowsAnyAsync<IOException>(() => CycleAsync(fullHash: false));
        }

        [Fact]
        public async Task TheLoginCheckIsTrueForTheStubsPortAndFalseForAClosedOne()
        {
            Assert.True(await LoginServerStatus.IsOnlineAsync(_cfg.LoginHost, _cfg.LoginPort, 3000));
            // Binding port 0 and stopping frees a port that nothing listens on, so the connection
            // is refused.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.False(await LoginServerStatus.IsOnlineAsync(_cfg.LoginHost, port, 3000));
        }

        [Fact]
        public async Task ANewerLauncherIsDownloadedAndInstalledAtTheNextStart()
        {
            string exe = Write(_client, "BelleVel.Launcher.exe", 900, 5);
            // A manifest version of 2.0 is not newer than 2.0, so nothing downloads and nothing is
            // pending.
            Assert.Null(await SelfUpdater.CheckAndDownloadAsync(_cfg, null, exe, new Version(2, 0), CancellationToken.None));
            Assert.False(SelfUpdater.ApplyPending(exe));

            Assert.Equal(new Version(2, 0), await SelfUpdater.CheckAndDownloadAsync(_cfg, null, exe, new Version(1, 0, 0, 0), CancellationToken.None));
            // The running exe keeps its 900 bytes until ApplyPending swaps it.
            Assert.Equal(900, new FileInfo(exe).Length);
            Assert.True(SelfUpdater.ApplyPending(exe));
            Assert.Equal(File.ReadAllBytes(_newLauncher), File.ReadAllBytes(exe));
            // The pending copy was moved into place, so a second apply finds nothing.
            Assert.False(SelfUpdater.ApplyPending(exe));
        }

        [Fact]
        public void FoldersThatCannotBeWrittenOrSitUnderProgramFilesAreFlagged()
        {
            Assert.Null(SelfUpdater.CheckWritable(_client));
            // Writing into a folder that does not exist fails, so a message comes back.
            Assert.NotNull(SelfUpdater.CheckWritable(Path.Combine(_root, "missing")));
            Assert.Null(ClientUpdater.WarnAboutFolder(_client));
            Assert.NotNull(ClientUpdater.WarnAboutFolder(Path.Combine(_root, "Program Files", "BelleVel")));
        }

        /// <summary>One cycle as MainViewModel.RunAsync runs it: manifest, check, download.</summary>
        private async Task<IList<string>> CycleAsync(bool fullHash, IProgress<DownloadProgress> progress = null, CancellationToken ct = default)
        {
            UpdatePlan plan = await PlanAsync(fullHash, ct);
            // A new updater for the download, as for the plan; the two share only _cfg.
            return await new ClientUpdater(_cfg, null).ApplyAsync(plan, _client, progress, ct);
        }

        private async Task<UpdatePlan> PlanAsync(bool fullHash, CancellationToken ct = default)
        {
            var updater = new ClientUpdater(_cfg, null);
            return await updater.PlanAsync(await updater.FetchManifestAsync(ct), _client, fullHash, null, ct);
        }

        private void AssertClientMatchesServer()
        {
            foreach (string file in Directory.GetFiles(_server, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(_client, Path.GetRelativePath(_server, file))));
            // Exactly three files, so no ".part" or extra file is left behind.
            Assert.Equal(3, Directory.GetFiles(_client, "*", SearchOption.AllDirectories).Length);
        }

        private static string Write(string dir, string relative, int size, int seed)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[size];
            // The same seed yields the same bytes, so a rewritten file repeats its contents.
            new Random(seed).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>Reports on the caller's thread, unlike Progress, so a test can act at once.</summary>
        private sealed class SyncProgress<T> : IProgress<T>
        {
            /// <summary>
            /// Calls the action on the reporting thread, inside ApplyAsync.
            /// </summary>
            private readonly Action<T> _action;
            public SyncProgress(Action<T> action) { _action = action; }
            public void Report(T value) { _action(value); }
        }
    }
}
