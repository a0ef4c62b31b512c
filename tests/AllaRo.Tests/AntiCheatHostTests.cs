using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AntiCheat;
using GarleRen.Coordinator.Protocol;
using Xunit;

namespace AllaRo.Tests
{
    public class AntiCheatHostTests
    {
        /// <summary>
        /// The 64-character key is one 16-character block repeated four times.
        /// </summary>
        private static readonly string Key = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));

        /// <summary>
        /// Only the length of these names matters to the code under test, so a single repeated
        /// character is enough.
        /// </summary>
        private static string Hex(int length, char c) { return new string(c, length); }

        private static string TempRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "allaro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        private static string Touch(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[] { 1 });
            return path;
        }

        [Fact]
        public void HostConfigSealsAndRefusesATamperedText()
        {
            // Seal returns text while Unseal takes bytes, so the round trip goes through UTF-8.
            // Changing one sealed line must throw.
            string sealedText = HostConfig.Seal("MAIN:x\nARG:y", Key);
            Assert.Equal("MAIN:x\nARG:y", HostConfig.Unseal(Encoding.UTF8.GetBytes(sealedText), Key));
            Assert.Throws<InvalidDataException>(() => HostConfig.Unseal(Encoding.UTF8.GetBytes(sealedText.Replace("ARG:y", "ARG:z")), Key));
        }

        [Fact]
        public void LaunchArgumentsReadASealedFileAndRefuseALoaderNotLeadingTheClassPath()
        {
            string root = TempRoot();
            try
            {
                string storage = Path.Combine(root, ".garleren");
                string runtime = Path.Combine(storage, "java-runtimes", "jre8");
                Directory.CreateDirectory(runtime);
                string agent = Touch(Path.Combine(storage, "secure", Hex(48, 'a')));
                string session = Path.Combine(storage, "secure", Hex(48, 'b'));
                string jnaName = "jna" + Hex(20, '1');
                string jna = Touch(Path.Combine(session, "jna", jnaName + ".dll"));
                Directory.CreateDirectory(Path.Combine(storage, "natives"));
                string client = Touch(Path.Combine(storage, "assets", "objects", "ab", Hex(40, 'c')));
                string library = Touch(Path.Combine(storage, "libs", "lwjgl.jar"));
                // Options and arguments are sealed together with the lines, and the CP line comes
                // last.
                var lines = new List<string> { "LAUNCHER:launcher", "JVMSHA256:" + Hex(64, 'd'), "CLIENT:" + client, "CLIENTSHA256:" + Hex(64, 'e'),
                    "MAIN:com.garleren.secure.SecureBootstrap", "RUNTIME:" + runtime };
                foreach (string option in new[] { "-Xverify:all", "-XX:+DisableAttachMechanism", "-XX:-UsePerfData", "-Djdk.attach.allowAttachSelf=false",
                    "-Djava.ext.dirs=", "-Djava.endorsed.dirs=", "-XX:+UseConcMarkSweepGC", "-XX:+CMSIncrementalMode", "-XX:-UseAdaptiveSizePolicy",
                    "-XX:+DisableExplicitGC", "-javaagent:" + agent, "-Xmx2G", "-Xms1G", "-Djava.library.path=" + Path.Combine(storage, "natives"),
                    "-Djava.io.tmpdir=" + session, "-Djna.boot.library.path=" + Path.Combine(session, "jna"), "-Djna.boot.library.name=" + jnaName,
                    "-Djna.nosys=true", "-Djna.nounpack=true" }) lines.Add("OPT:" + option);
                foreach (string argument in new[] { "--username", "Steve_1", "--version", "1.8.9", "--accessToken", "0", "--gameDir", storage,
                    "--assetsDir", Path.Combine(storage, "assets"), "--assetIndex", "1.8.9", "--userProperties", "{}", "--server", "play.server.example",
                    "--port", "25565" }) lines.Add("ARG:" + argument);
                string argFile = Path.Combine(root, "args");
                File.WriteAllText(argFile, HostConfig.Seal(string.Join("\n", lines) + "\nCP:" + agent + Path.PathSeparator + library + "\n", Key));

                LaunchArguments parsed = LaunchArguments.Load(argFile, Key, runtime);
                Assert.Equal(client, parsed.ClientJar);
                Assert.Equal(session, parsed.SessionRoot);
                Assert.Equal(jna, parsed.JnaLibraryPath);
                // The CP entry becomes the final JVM option as a java.class.path setting, with the
                // agent first.
                Assert.Equal("-Djava.class.path=" + agent + Path.PathSeparator + library, parsed.JvmOptions.Last());
                // ARG lines keep their order. Counting from zero, "--port" is the seventeenth
                // entry, at index 16.
                Assert.Equal("--port", parsed.ProgramArguments[16]);

                // The same lines with the library ahead of the agent must be refused with this
                // exact message.
                File.WriteAllText(argFile, HostConfig.Seal(string.Join("\n", lines) + "\nCP:" + library + Path.PathSeparator + agent + "\n", Key));
                Assert.Equal("secure loader must lead classpath",
                    Assert.Throws<InvalidDataException>(() => LaunchArguments.Load(argFile, Key, runtime)).Message);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ClientArchiveDecryptsAnAuthenticArchiveAndRefusesAWrongMac()
        {
            byte[] folderKey = new byte[32], nonce = new byte[16], iv = new byte[16], plain = Encoding.UTF8.GetBytes("client jar bytes");
            for (int i = 0; i < 32; i++) folderKey[i] = (byte)i;
            for (int i = 0; i < 16; i++) { nonce[i] = (byte)(100 + i); iv[i] = (byte)(200 + i); }
            // Each key is HMAC-SHA256 over the purpose text followed by the nonce, so the two
            // purposes give separate encryption and MAC keys.
            Func<string, byte[]> derive = purpose =>
            {
                using (var h = new HMACSHA256(folderKey)) return h.ComputeHash(Encoding.ASCII.GetBytes(purpose).Concat(nonce).ToArray());
            };
            byte[] cipher;
            using (var aes = new AesCryptoServiceProvider { Key = derive("garleren.client-jar.enc.v3"), IV = iv })
            using (ICryptoTransform encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            // Layout: 6-byte magic, 16-byte nonce, 16-byte IV, ciphertext, then a 32-byte MAC over
            // everything before it.
            byte[] body = Encoding.ASCII.GetBytes("MZCE03").Concat(nonce).Concat(iv).Concat(cipher).ToArray();
            byte[] archive;
            using (var h = new HMACSHA256(derive("garleren.client-jar.mac.v3"))) archive = body.Concat(h.ComputeHash(body)).ToArray();
            string sha;
            // The expected hash of the plaintext is passed as uppercase hex.
            using (SHA256 s = SHA256.Create()) sha = string.Concat(s.ComputeHash(plain).Select(b => b.ToString("X2")));

            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, archive);
                Assert.Equal(plain, ClientArchive.DecryptClientArchive(path, folderKey, sha));
                // Flipping one bit of the trailing MAC must make decryption throw
                // CryptographicException.
                archive[archive.Length - 1] ^= 1;
                File.WriteAllBytes(path, archive);
                Assert.Throws<CryptographicException>(() => ClientArchive.DecryptClientArchive(path, folderKey, sha));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void AttemptTrackerEscalatesFailuresUntilASuccessResetsIt()
        {
            var tracker = new AttemptTracker();
            // A first failure gives Second and a repeat gives Third. Further failures stay at
            // Third whatever the reason. An empty reason resets to First.
            Assert.Equal(Position.Second, tracker.Evaluate("timeout"));
            Assert.Equal(Position.Third, tracker.Evaluate("timeout"));
            Assert.Equal(Position.Third, tracker.Evaluate("refused"));
            Assert.Equal(Position.First, tracker.Evaluate(""));
            Assert.Equal(Position.Second, tracker.Evaluate("timeout"));
        }

        [Fact]
        public void ProtectedChildRolesNameTheHostAndItsBootstrapper()
        {
            Assert.Equal("GarleRen Client.exe", ProtectedCoordinatorImage.RoleFileName(OwnedProtectedImageRole.CoreProgram));
            Assert.Equal(AntiCheatLaunchContract.BootstrapperEntry, ProtectedCoordinatorImage.RoleFileName(OwnedProtectedImageRole.AntiCheat));
            OwnedProtectedImageRole role;
            // Every role's catalogued file gets image verification, the bootstrapper's too.
            Assert.True(OwnedInstalledGeneration.TryRole(AntiCheatLaunchContract.BootstrapperEntry, out role));
            Assert.Equal(OwnedProtectedImageRole.AntiCheat, role);
            Assert.True(OwnedInstalledGeneration.TryRole("GarleRen Client.exe", out role));
            Assert.Equal(OwnedProtectedImageRole.Host, role);
            // Any other role is refused before a generation is loaded.
            Assert.Throws<InvalidDataException>(() => ProtectedChildSession.Open(OwnedProtectedImageRole.Guard, "/parent"));
        }
    }
}
