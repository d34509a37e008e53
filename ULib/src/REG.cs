/*
 * The program's stored settings. They live in a JSON file in the user's application data folder,
 * so they load and save the same way on Windows and elsewhere. Credentials default to
 * placeholders; a value never set reads as its default.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

namespace ULib
{
    /// <summary>
    /// Holds every setting in one JObject, read from a JSON file under the user's application data
    /// folder when the class is initialized. The Settings properties read a key through Get, which
    /// falls back to a fixed default when the key is absent. They change only that in-memory object
    /// through Set; the file changes only when one of the save methods writes the whole object
    /// back. A missing, unreadable or unparsable file leaves the object empty, so every property
    /// reads its default.
    /// </summary>
    public static class REG
    {
        /// <summary>
        /// Internal and writable, so the Tests assembly, given access above, can point it
        /// elsewhere. Load has to be called after that, since Values was already read from the
        /// previous path.
        /// </summary>
        internal static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TwitterAuto", "settings.json");
        /// <summary>
        /// Must stay below FilePath. Static field initializers run in text order, so a path
        /// declared later would still be null here and Load would fall back to an empty object.
        /// </summary>
        private static JObject Values = Load();

        /// <summary>
        /// Replaces Values wholesale, so any unsaved Set calls are lost. Any exception, such as a
        /// missing file, invalid JSON or JSON whose top level is not an object, leaves an empty
        /// object instead.
        /// </summary>
        internal static JObject Load()
        {
            try
            {
                Values = JObject.Parse(File.ReadAllText(FilePath));
            }
            catch
            {
                Values = new JObject();
            }
            return Values;
        }

        /// <summary>
        /// Locks the JObject itself, as Set and Save do. Only an absent key gives the default; a
        /// key holding JSON null is a non-null token, so a string setting stored that way reads as
        /// null.
        /// </summary>
        private static T Get<T>(string name, T defaultValue)
        {
            lock (Values)
            {
                var token = Values[name];
                return token == null ? defaultValue : token.ToObject<T>();
            }
        }

        private static void Set<T>(string name, T value)
        {
            lock (Values)
            {
                Values[name] = JToken.FromObject(value);
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current object and creates the TwitterAuto folder on
        /// the first save. Unlike LOG.AppendLog it catches nothing, so an IO failure reaches the
        /// caller.
        /// </summary>
        private static void Save()
        {
            lock (Values)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, Values.ToString());
            }
        }

        /// <summary>
        /// Both this and SaveTrialSettings write every setting, exactly as Settings.Save does.
        /// </summary>
        public static void SaveLicense() => Save();

        public static void SaveTrialSettings() => Save();

        /// <summary>
        /// Each property uses its own name as the JSON key, so renaming a property orphans its
        /// saved value and it reads its default again.
        /// </summary>
        public static class Settings
        {
            public static string AppName { get => Get(nameof(AppName), "TwitterAuto"); set => Set(nameof(AppName), value); }
            public static string UpdateAppName { get => Get(nameof(UpdateAppName), "TwitterAutoUpdater"); set => Set(nameof(UpdateAppName), value); }
            public static int Edition { get => Get(nameof(Edition), 0); set => Set(nameof(Edition), value); }

            public static string ConsumerKey { get => Get(nameof(ConsumerKey), "YOUR_CONSUMER_KEY"); set => Set(nameof(ConsumerKey), value); }
            public static string ConsumerSecret { get => Get(nameof(ConsumerSecret), "YOUR_CONSUMER_SECRET"); set => Set(nameof(ConsumerSecret), value); }
            public static string BearerToken { get => Get(nameof(BearerToken), "YOUR_BEARER_TOKEN"); set => Set(nameof(BearerToken), value); }
            public static string ConsumerKeyV2 { get => Get(nameof(ConsumerKeyV2), "YOUR_CONSUMER_KEY_V2"); set => Set(nameof(ConsumerKeyV2), value); }
            public static string ConsumerSecretV2 { get => Get(nameof(ConsumerSecretV2), "YOUR_CONSUMER_SECRET_V2"); set => Set(nameof(ConsumerSecretV2), value); }
            public static string BearerTokenV2 { get => Get(nameof(BearerTokenV2), "YOUR_BEARER_TOKEN_V2"); set => Set(nameof(BearerTokenV2), value); }

            // Twitter のアドレス
            public static string TwitterApiUrl { get => Get(nameof(TwitterApiUrl), "https://api.twitter.com"); set => Set(nameof(TwitterApiUrl), value); }
            public static string TwitterUploadUrl { get => Get(nameof(TwitterUploadUrl), "https://upload.twitter.com"); set => Set(nameof(TwitterUploadUrl), value); }
            public static string KeyServiceUrl { get => Get(nameof(KeyServiceUrl), "https://license.example/twitter_app/api/keys"); set => Set(nameof(KeyServiceUrl), value); }

            // ライセンス
            public static string LicenseKey { get => Get(nameof(LicenseKey), ""); set => Set(nameof(LicenseKey), value); }
            public static string MachineID { get => Get(nameof(MachineID), ""); set => Set(nameof(MachineID), value); }
            /// <summary>
            /// The literal 0L makes this Get&lt;long&gt;. A plain 0 would infer int, and a stored
            /// value beyond the int range would then fail to convert.
            /// </summary>
            public static long CreateAt { get => Get(nameof(CreateAt), 0L); set => Set(nameof(CreateAt), value); }
            public static int TrialDays { get => Get(nameof(TrialDays), 0); set => Set(nameof(TrialDays), value); }
            public static string TrialMessage { get => Get(nameof(TrialMessage), ""); set => Set(nameof(TrialMessage), value); }

            // 一時停止
            public static bool PauseInDuration { get => Get(nameof(PauseInDuration), false); set => Set(nameof(PauseInDuration), value); }
            /// <summary>
            /// Hours and minutes are stored as given, with no range check.
            /// </summary>
            public static int PauseBeginHour { get => Get(nameof(PauseBeginHour), 0); set => Set(nameof(PauseBeginHour), value); }
            public static int PauseBeginMinute { get => Get(nameof(PauseBeginMinute), 0); set => Set(nameof(PauseBeginMinute), value); }
            public static int PauseEndHour { get => Get(nameof(PauseEndHour), 0); set => Set(nameof(PauseEndHour), value); }
            public static int PauseEndMinute { get => Get(nameof(PauseEndMinute), 0); set => Set(nameof(PauseEndMinute), value); }

            // プロキシ
            public static bool UseProxy { get => Get(nameof(UseProxy), false); set => Set(nameof(UseProxy), value); }
            public static string ProxyAddress { get => Get(nameof(ProxyAddress), ""); set => Set(nameof(ProxyAddress), value); }
            public static int ProxyPort { get => Get(nameof(ProxyPort), 0); set => Set(nameof(ProxyPort), value); }

            /// <summary>
            /// Exposes the private REG.Save, which the nested class can reach.
            /// </summary>
            public static void Save() => REG.Save();
        }
    }
}
