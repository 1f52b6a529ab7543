/*
 * Stores four on/off options for the friend list view as camelCase JSON in listsettings.json
 * inside the plugin data folder. Load returns all-false defaults when the file is absent and
 * otherwise the file's values, and Save writes the current values back.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Versus
{
    public class FriendListViewSettings
    {
        private static readonly string Filename = Path.Combine(Plugin.DataPath, "listsettings.json");

        public bool Using { get; set; } = false;
        public bool Favourites { get; set; } = false;
        public bool Hidden { get; set; } = false;
        public bool Twitch { get; set; } = false;

        public static FriendListViewSettings Load()
        {
            var settings = new FriendListViewSettings();
            if (File.Exists(Filename))
                settings = JsonConvert.DeserializeObject<FriendListViewSettings>(File.ReadAllText(Filename));
            return settings;
        }

        public void Save()
        {
            // Written without indentation, unlike the custom strings file.
            var contents = JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            File.WriteAllText(Filename, contents);
        }
    }
}
