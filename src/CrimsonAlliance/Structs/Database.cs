/*
 * Keeps the server's alliance state in two static collections, each loaded from its own JSON file
 * under the wipe-data folder: a list of ulong IDs in Disabled, and a map from a clan name to the
 * set of names allied with it. Constructing a Database loads both files and starts a coroutine.
 * Every ten seconds that coroutine runs AllianceInvites.Cleanup and rewrites the disabled file.
 * The alliance map is written only when SaveClanAlliances is called.
 */
using System.Text.Json;
using VAMP;
using CrimsonAlliance.Systems;


namespace CrimsonAlliance.Structs
{
    public class Database
    {
        /// <summary>
        /// IncludeFields lets public fields serialize as well as properties, and WriteIndented
        /// keeps the saved files indented.
        /// </summary>
        public static readonly JsonSerializerOptions prettyJsonOptions = new()
        {
            WriteIndented = true,
            IncludeFields = true
        };

        public static string DisabledFile = Path.Combine(FilePaths.WipeData, "calliancees_disabled_invites.json");
        public static string AllianceFile = Path.Combine(FilePaths.WipeData, "calliances_alliancelist.json");

        /// <summary>
        /// Null until a Database is constructed and LoadDatabases runs.
        /// </summary>
        public static List<ulong> Disabled;
        public static Dictionary<string, HashSet<string>> ClanAlliances = new();

        public Database()
        {
            LoadDatabases();
        }

        private static void LoadDatabases()
        {
            try
            {
                // A missing file or any read or parse error leaves an empty list, which the
                // ten-second save then writes over the file.
                if (File.Exists(DisabledFile)) Disabled = JsonSerializer.Deserialize<List<ulong>>(File.ReadAllText(DisabledFile), prettyJsonOptions);
                else Disabled = new List<ulong>();
            }
            catch { Disabled = new List<ulong>(); }
            try
            {
                if (File.Exists(AllianceFile)) ClanAlliances = JsonSerializer.Deserialize<Dictionary<string, HashSet<string>>>(File.ReadAllText(AllianceFile), prettyJsonOptions);
                else ClanAlliances = new Dictionary<string, HashSet<string>>();
            }
            catch { ClanAlliances = new Dictionary<string, HashSet<string>>(); }
            Core.StartCoroutine(Clean());
        }

        private static System.Collections.IEnumerator Clean()
        {
            while (true)
            {
                yield return new UnityEngine.WaitForSeconds(10);
                AllianceInvites.Cleanup();
                SaveDisabled();
            }
        }

        public static void SaveClanAlliances()
        {
            var jsonData = JsonSerializer.Serialize(ClanAlliances, prettyJsonOptions);
            File.WriteAllText(AllianceFile, jsonData);
        }

        public static void SaveDisabled()
        {
            var jsonData = JsonSerializer.Serialize(Disabled, prettyJsonOptions);
            File.WriteAllText(DisabledFile, jsonData);
        }
    }
}
