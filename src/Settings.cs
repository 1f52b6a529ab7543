/*
 * Holds the user settings and persists them as camel-cased JSON in settings.json under
 * Plugin.DataPath. Load reads the file, or creates and writes a default file when it is missing or
 * is not valid JSON. Set and Get address properties by name through reflection, and every
 * successful Set writes the whole object back to disk at once.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Versus.JsonConverters;

namespace Versus
{
    public class Settings
    {
        [JsonIgnore] private static readonly string Filename = Path.Combine(Plugin.DataPath, "settings.json");
        /// <summary>
        /// Used for saving; its camel-case resolver matches the one on Serializer, so property
        /// names written here map back to the same properties on Load.
        /// </summary>
        [JsonIgnore] private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings {ContractResolver = new CamelCasePropertyNamesContractResolver()};

        /// <summary>
        /// ObjectCreationHandling.Replace makes deserialized values replace the initializer values
        /// instead of merging into them. Keys absent from the file keep the defaults declared
        /// below.
        /// </summary>
        [JsonIgnore] private static readonly JsonSerializer Serializer = new JsonSerializer
            {ContractResolver = new CamelCasePropertyNamesContractResolver(), ObjectCreationHandling = ObjectCreationHandling.Replace};

        public bool OnlySubmitScores { get; set; } = false;
        public bool ShowBeatGloat { get; set; } = true;
        public bool ShowFailedGloat { get; set; } = true;
        public bool ShowScore { get; set; } = true;
        public float FailedGloatThreshold { get; set; } = 0.95f;

        /// <summary>
        /// The colour is read and written through ColorConverter, because UnityEngine.Color is not
        /// serialized as a plain value here.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(ColorConverter))]
        public UnityEngine.Color BeatTextColour { get; set; } = new UnityEngine.Color(0.196f, 0.8039f, 0.196f);

        [Newtonsoft.Json.JsonConverter(typeof(ColorConverter))]
        public UnityEngine.Color FailedTextColour { get; set; } = new UnityEngine.Color(1.0f, 0.0f, 0.0f);

        public bool TwitchChallenges { get; set; } = true;
        public string TwitchUserName { get; set; } = string.Empty;
        public bool ChallengesOpen { get; set; } = true;

        public bool ChallengeDisableNoFail { get; set; } = false;
        public bool GolfModeEnabled { get; set; } = false;

        public bool ShowLinkMessage { get; set; } = true;
        public bool ShowAdditionalGloats { get; set; } = true;
        public bool AdditionalGloatsSummary { get; set; } = true;

        public int UserChallengeLimit { get; set; } = 2;
        public int SubChallengeLimit { get; set; } = 5;
        public int ModChallengeLimit { get; set; } = 10;
        public int VipBonusChallenges { get; set; } = 1;

        public bool ChallengeStandard { get; set; } = true;
        public bool ChallengeMaul { get; set; } = true;
        public bool ChallengeClaws { get; set; } = true;
        public bool ChallengeGolf { get; set; } = true;
        public bool ChallengeSpear { get; set; } = true;

        public bool SRMIntegration { get; set; } = false;
        public bool SRMUseBlacklist { get; set; } = true;
        public bool SRMUseLimits { get; set; } = true;
        public int ChallengeMinLength { get; set; } = 0;
        public int ChallengeMaxLength { get; set; } = 8;

        public string LocalFileCache { get; set; } = string.Empty;

        /// <summary>
        /// The name is matched case-insensitively, so "twitchusername" sets TwitchUserName. An
        /// unknown name returns without saving. A value whose type does not match the property
        /// makes reflection's SetValue throw before Save runs.
        /// </summary>
        public void Set(string name, object value) //Set value in settings JSON via reflection
        {
            var properties = GetType().GetProperties();

            if (!properties.Any(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase))) return;
            properties.First(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase)).SetValue(this, value);

            Save();
        }

        /// <summary>
        /// An unknown name yields default(T). The unboxing cast needs T to be exactly the
        /// property's type, so Get&lt;double&gt;("FailedGloatThreshold") throws, because that
        /// property holds a float.
        /// </summary>
        public T Get<T>(string name) //Get value from settings JSON via reflection
        {
            var properties = GetType().GetProperties();

            if (!properties.Any(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase))) return default;
            return (T) properties.First(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase)).GetValue(this, null);
        }

        public static Settings Load()
        {
            Settings settings = null;

            if (File.Exists(Filename))
            {
                TextReader reader = null;
                try
                {
                    reader = new StreamReader(Filename);
                    // JObject.Parse is the step that throws JsonReaderException on malformed text.
                    // Failures in other steps, such as IO errors or a value that cannot be
                    // converted, are not caught and propagate out of Load.
                    settings = JObject.Parse(reader.ReadToEnd()).ToObject<Settings>(Serializer);
                }
                catch (JsonReaderException)
                {
                    settings = null;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }

            // This covers both a missing file and a parse failure. Saving here creates the file,
            // or overwrites an unreadable one, with the defaults.
            if (settings == null)
            {
                settings = new Settings();
                settings.Save();
            }

            return settings;
        }

        public void Save()
        {
            var text = JsonConvert.SerializeObject(this, serializerSettings);
            File.WriteAllText(Filename, text);
        }
    }
}
