/*
 * Updates a local package from a version number published in Redis. The local version is read from
 * ../control.json and compared with the Redis "version" key as 64-bit integers. When Redis holds a
 * higher number, the matching zip is downloaded and extracted, its slautofb and extension folders
 * replace the ones in the parent directory, and the new version is written back to control.json.
 * Version storage runs only after updatePackage returns, so a failed update leaves the old version
 * recorded.
 */
using System;
using System.IO;
using System.Net;
using System.IO.Compression;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace slControl {
    class Program {
        static void Main(string[] args) {
            Console.WriteLine("SLControl.");
            string versionInfo = null;
            if (checkNewVersion(out versionInfo)) {
                updatePackage(versionInfo);
                storeVersion(versionInfo);
            }
            Console.WriteLine("SLControl Success.");
        }

        static bool checkNewVersion(out string rVersion) {
            Console.WriteLine("Check Version.");
            // local version
            bool booUpdate = false;
            string jsonPath = @"../control.json";
            string jsonStr = File.ReadAllText(jsonPath);
            // An empty or whitespace-only file counts as version "0", so any positive remote
            // version triggers an update.
            Control cSetting = string.IsNullOrWhiteSpace(jsonStr) ? 
                new Control() : JsonConvert.DeserializeObject<Control>(jsonStr);
            // redis version
            rVersion = Redis.db.StringGet("version");
            Int64 currentVersion = System.Convert.ToInt64(cSetting.version);
            Int64 nowVersion = System.Convert.ToInt64(rVersion);
            Console.WriteLine($"current Version: {currentVersion}");
            Console.WriteLine($"now Version: {nowVersion}");
            // Comparison is numeric, not textual: local "9" and remote "10" gives 9 < 10, so an
            // update runs.
            if (currentVersion < nowVersion) {
                booUpdate = true;
            }
            return booUpdate;
        }

        static void updatePackage(string version) {
            Console.WriteLine("Update Package.");
            Console.WriteLine("loading Package.");
            string fileName = @"package.zip";
            // For version "5" the URL ends in "v.5.zip", and the archive is expected to hold a top
            // folder named "SLAutoFB-v.5".
            string url = (Environment.GetEnvironmentVariable("SLCONTROL_PACKAGE_URL") ?? "https://github.com/example-org/SLAutoFB/archive/refs/tags/") + "v." + version + ".zip";
            using WebClient webClient = new WebClient();
            webClient.DownloadFile(url, fileName);

            Console.WriteLine("extract Package.");
            string extractPath = "ext";
            clearPath(extractPath);
            ZipFile.ExtractToDirectory(fileName, extractPath);
            string newSlautofbPath = extractPath + @"/SLAutoFB-v." + version + @"/slautofb";
            string newExtensionPath = extractPath + @"/SLAutoFB-v." + version + @"/extension";

            Console.WriteLine("clear local Package.");
            string slautofbPath = @"../slautofb";
            string extensionPath = @"../extension";
            // This check runs before anything local is deleted, so a malformed archive leaves the
            // installed folders intact.
            if (!Directory.Exists(newSlautofbPath) || !Directory.Exists(newExtensionPath)) {
                throw new DirectoryNotFoundException("Package lacks " + newSlautofbPath + " or " + newExtensionPath);
            }

            clearPath(slautofbPath);
            clearPath(extensionPath);
            // clearPath empties a folder but keeps it; the empty folder is removed here because
            // Directory.Move needs a target that does not exist yet.
            if (Directory.Exists(slautofbPath)) {
                Directory.Delete(slautofbPath);
            }
            if (Directory.Exists(extensionPath)) {
                Directory.Delete(extensionPath);
            }

            Console.WriteLine("init Package.");
            Directory.Move(newSlautofbPath, slautofbPath);
            Directory.Move(newExtensionPath, extensionPath);
            clearPath(extractPath);
            File.Delete(fileName);
        }

        static void storeVersion(string version) {
            File.WriteAllText(@"../control.json", JsonConvert.SerializeObject(new Control() { version = version }));
        }

        /// <summary>
        /// Removes the files and subfolders inside path but not path itself; a missing path is
        /// ignored.
        /// </summary>
        static void clearPath(string path) {
            if (Directory.Exists(path)) {
                DirectoryInfo dInfo = new DirectoryInfo(path);
                foreach (FileInfo fInfo in dInfo.GetFiles()) {
                    fInfo.Delete();
                }
                foreach (DirectoryInfo subDInfo in dInfo.GetDirectories()) {
                    subDInfo.Delete(true);
                }
            }
        }
    }

    public class Control {

        public Control() {
            this.version = "0";
        }

        public string version { get; set; }
    }

    static class Redis {

        /// <summary>
        /// The connection opens when the Redis class is first used, and the environment variable
        /// overrides the built-in connection string.
        /// </summary>
        static ConnectionMultiplexer redisCon = ConnectionMultiplexer.Connect(Environment.GetEnvironmentVariable("SLCONTROL_REDIS") ?? "redis-host.example:17165,password=REDIS_PASSWORD");
        static IDatabase dbCon = null;

        public static IDatabase db {
            get {
                if (dbCon == null) {
                    dbCon = redisCon.GetDatabase();
                }
                return dbCon;
            }
        }

    }

}
