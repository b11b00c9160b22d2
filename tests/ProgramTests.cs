/*
 * Runs the built program as a separate dotnet process against a fresh temporary install folder and
 * a Redis server at localhost:6379. makeInstall seeds control.json, the old files and the Redis
 * "version" key, then runProgram starts the program from the slcontrol subfolder with environment
 * variables pointing at that Redis and the packages folder. One test expects a higher Redis
 * version to replace both package folders from v.10.zip; the other expects equal versions to leave
 * everything untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using StackExchange.Redis;
using Xunit;

namespace slControl.Tests {
    public class ProgramTests {

        // An install folder with slcontrol/, old files in slautofb/ and extension/, and Redis key version set.
        static string makeInstall(string installedVersion, string redisVersion) {
            string root = Directory.CreateTempSubdirectory("slcontrol-").FullName;
            foreach (string dir in new[] { "slcontrol", "slautofb", "extension", "packages" }) {
                Directory.CreateDirectory(Path.Combine(root, dir));
            }
            File.WriteAllText(Path.Combine(root, "control.json"), "{\"version\":\"" + installedVersion + "\"}");
            File.WriteAllText(Path.Combine(root, "slautofb", "old.txt"), "old");
            File.WriteAllText(Path.Combine(root, "extension", "old.txt"), "old");
            // Both tests write this same key, so they share state on the server.
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("localhost:6379")) {
                redis.GetDatabase().StringSet("version", redisVersion);
            }
            return root;
        }

        static int runProgram(string root) {
            // Quoting keeps an assembly path with spaces as one argument.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(slControl.Control).Assembly.Location + "\"") {
                WorkingDirectory = Path.Combine(root, "slcontrol"),
            };
            start.Environment["SLCONTROL_REDIS"] = "localhost:6379";
            // The trailing slash marks a directory URI, so a relative name such as v.10.zip
            // resolves inside packages instead of replacing its last segment.
            start.Environment["SLCONTROL_PACKAGE_URL"] = new Uri(Path.Combine(root, "packages") + "/").AbsoluteUri;
            using (Process process = Process.Start(start)) {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void NewerVersionReplacesPackageFolders() {
            string root = makeInstall("9", "10");
            string source = Path.Combine(root, "source", "SLAutoFB-v.10");
            Directory.CreateDirectory(Path.Combine(source, "slautofb"));
            Directory.CreateDirectory(Path.Combine(source, "extension"));
            File.WriteAllText(Path.Combine(source, "slautofb", "main.txt"), "new");
            File.WriteAllText(Path.Combine(source, "extension", "manifest.json"), "new");
            // The base directory itself is left out, so the archive's top entry is SLAutoFB-v.10
            // with slautofb and extension beneath it.
            ZipFile.CreateFromDirectory(Path.Combine(root, "source"), Path.Combine(root, "packages", "v.10.zip"));

            Assert.Equal(0, runProgram(root));

            Assert.False(File.Exists(Path.Combine(root, "slautofb", "old.txt")));
            Assert.False(File.Exists(Path.Combine(root, "extension", "old.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "slautofb", "main.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "extension", "manifest.json")));
            Assert.Equal("{\"version\":\"10\"}", File.ReadAllText(Path.Combine(root, "control.json")));
            // A download left as package.zip in the working directory must be gone after
            // installing.
            Assert.False(File.Exists(Path.Combine(root, "slcontrol", "package.zip")));
        }

        [Fact]
        public void SameVersionLeavesInstallAlone() {
            string root = makeInstall("10", "10");

            Assert.Equal(0, runProgram(root));

            Assert.Equal("{\"version\":\"10\"}", File.ReadAllText(Path.Combine(root, "control.json")));
            // The old files surviving shows that no folder was replaced.
            Assert.True(File.Exists(Path.Combine(root, "slautofb", "old.txt")));
            Assert.True(File.Exists(Path.Combine(root, "extension", "old.txt")));
        }
    }
}
