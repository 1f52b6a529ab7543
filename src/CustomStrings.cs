/*
 * Keeps the chat message templates as a key-to-text dictionary whose texts carry %name%
 * placeholders, stored as JSON in the plugin data folder. Load reads the file, falls back to an
 * empty set when the JSON is malformed, runs AddMissing, starts a FileSystemWatcher and writes the
 * merged result back. When the file is edited later the watcher calls ReLoad, which builds a fresh
 * dictionary and swaps it in. The _saving flag links Save to the watcher so that the program's own
 * write is not read back as an edit. Dispose and the finalizer detach the change handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Versus.Extensions;

namespace Versus
{
    public class CustomStrings : IDisposable
    {
        /// <summary>
        /// Computed once when the type is first used; the watcher's Filter repeats the same file
        /// name, so both must change together.
        /// </summary>
        [JsonIgnore] private static readonly string Filename = Path.Combine(Plugin.DataPath, "customstrings.json");

        /// <summary>
        /// Used by Save, so the property is written as "strings"; this resolver also camel-cases
        /// dictionary keys, which leaves the all-lowercase keys below unchanged.
        /// </summary>
        [JsonIgnore]
        private static readonly JsonSerializerSettings serializerSettings =
            new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

        /// <summary>
        /// Used by Load; Replace makes Json.NET assign the dictionary read from the file through
        /// the setter instead of filling the one created by the initializer.
        /// </summary>
        [JsonIgnore]
        private static readonly JsonSerializer Serializer = new JsonSerializer
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Keys are message names; mode variants use the base key with the mode name appended, as
        /// in "accept" and "acceptgolf".
        /// </summary>
        public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Null until SetupWatcher runs, which is why Dispose and the finalizer check it.
        /// </summary>
        private FileSystemWatcher _customStringsWatcher;
        /// <summary>
        /// Set by Save and cleared by the next Changed event, so one event is skipped per Save.
        /// </summary>
        private bool _saving;

        /// <summary>
        /// Plain dictionary lookup: a key not present in Strings throws KeyNotFoundException.
        /// </summary>
        public string this[string key] => Strings[key];

        /// <summary>
        /// Only detaches the handler and runs only when the object is collected; Dispose is the
        /// path that also releases the watcher.
        /// </summary>
        ~CustomStrings()
        {
            if (_customStringsWatcher != null)
                _customStringsWatcher.Changed -= CustomStringsWatcherOnChanged;
        }

        /// <summary>
        /// Returns a usable instance in every case handled here: a parsed file, a missing file or
        /// malformed JSON all end in a filled dictionary that is written back and watched.
        /// </summary>
        public static CustomStrings Load()
        {
            CustomStrings settings = null;
            // With no file, settings stays null and a new empty instance is created below.
            if (File.Exists(Filename))
            {
                TextReader reader = null;
                try
                {
                    reader = new StreamReader(Filename);
                    // JObject.Parse throws JsonReaderException for malformed text; only that
                    // exception is caught, so other read or conversion errors leave Load.
                    settings = JObject.Parse(reader.ReadToEnd()).ToObject<CustomStrings>(Serializer);
                }
                catch (JsonReaderException)
                {
                    settings = null;
                }
                finally
                {
                    // Closing here releases the file handle before Save rewrites the same file.
                    reader?.Close();
                }
            }

            if (settings == null) settings = new CustomStrings();
            // AddMissing runs before Save so whatever it puts in Strings is part of the written
            // file; a malformed file is replaced here by the defaults.
            settings.AddMissing();
            // The watcher exists before the save, so the change event of this write is the one
            // that _saving skips.
            settings.SetupWatcher();
            // The file is rewritten even when it parsed fine, which also brings it to the indented
            // camelCase form that Save produces.
            settings.Save();

            return settings;
        }

        /// <summary>
        /// The flag is raised before the write because the watcher raises Changed as a result of
        /// it; only the watcher clears the flag, so a Save while no watcher runs leaves it set and
        /// the next watched change is skipped.
        /// </summary>
        public void Save()
        {
            _saving = true;
            // Only the public Strings property is written, giving a file shaped like {"strings":
            // {"open": "..."}}; statics and the indexer are not part of it.
            var contents = JsonConvert.SerializeObject(this, Formatting.Indented, serializerSettings);
            File.WriteAllText(Filename, contents);
        }

        public void ReLoad()
        {
            if (File.Exists(Filename))
            {
                // No camel-case settings are passed here; Json.NET matches property names
                // case-insensitively when reading, so "strings" still binds to Strings. The
                // temporary instance has no watcher of its own.
                var loaded = JsonConvert.DeserializeObject<CustomStrings>(File.ReadAllText(Filename));
                // The defaults are added before the dictionary replaces the one readers use.
                loaded.AddMissing();
                // A single reference assignment, so code reading Strings on another thread sees
                // either the old or the new dictionary, not one half filled.
                Strings = loaded.Strings;
            }

            // When the file has been deleted the current dictionary is kept and AddMissing runs on
            // it instead.
            AddMissing();
        }

        /// <summary>
        /// Watches the data folder for last-write changes of this one file name; Changed events
        /// arrive on a thread-pool thread, so ReLoad runs off the thread that called Load.
        /// </summary>
        public void SetupWatcher()
        {
            _customStringsWatcher = new FileSystemWatcher(Path.GetDirectoryName(Filename))
            {
                NotifyFilter = NotifyFilters.LastWrite,
                Filter = "customstrings.json",
                EnableRaisingEvents = true,
            };
            _customStringsWatcher.Changed += CustomStringsWatcherOnChanged;
        }

        /// <summary>
        /// Safe to call before SetupWatcher, since both steps tolerate a null watcher.
        /// </summary>
        public void Dispose()
        {
            if (_customStringsWatcher != null)
                _customStringsWatcher.Changed -= CustomStringsWatcherOnChanged;
            _customStringsWatcher?.Dispose();
        }

        /// <summary>
        /// Errors from ReLoad are logged and swallowed here instead of escaping the watcher thread.
        /// </summary>
        private void CustomStringsWatcherOnChanged(object sender, FileSystemEventArgs e)
        {
            Plugin.Log.Debug("Custom strings file changed!");
            if (_saving)
            {
                _saving = false;
                return;
            }

            // An error here would end the game, so a file that is locked, half-written or null
            // keeps the current texts until its next change.
            try
            {
                ReLoad();
            }
            catch (Exception ex)
            {
                Plugin.Log.Error($"Unable to reload custom strings: {ex.Message}");
            }
        }

        /// <summary>
        /// Every SafeAdd call passes a key and its default template, and every SafeUpdate call
        /// passes a key, a different text and the current default. Keys are lowercase; placeholders
        /// include %me%, %user%, %username%, %songname%, %difficulty% and counters such as %beat%,
        /// %lost% and %fail%.
        /// </summary>
        private void AddMissing()
        {
            // The first group holds the base keys that have no mode suffix.
            Strings.SafeAdd("open", "%me% is ready for challenges, bring em on!");
            Strings.SafeAdd("closed", "%me% is not accepting challenges at the moment");
            Strings.SafeAdd("refusing", "%me% is not accepting challenges at the moment %user%");
            Strings.SafeAdd("help",
                "So you want to challenge me %user%?! You need to be using Versus, and have your twitch linked first, then you can issue a !challenge <song key> [difficulty] [mode]");
            Strings.SafeAdd("notallowed", "%userlevel%s are not allowed to challenge %me% at the moment");
            Strings.SafeAdd("limitreached",
                "%userlevel%s are limited to %limit% challenges, wait till %me% accepts one of yours and try again");
            Strings.SafeAdd("invaliddifficulty",
                "%user%, invalid difficulaty, valid options are \"%validdifficulties%\"");
            Strings.SafeAdd("invalidsongkey", "%user% song key is not valid, must be hexadecimal format");
            Strings.SafeAdd("songignored", "Hey %user%, %me% has %songname% ignored.");
            Strings.SafeAdd("notavailable",
                "%user%, %me% does not have \"%songname%\" and it's longer available to download");
            Strings.SafeAdd("alreadyissued",
                "Hey %user% you have already issued a challenge for %songname% on %difficulty%");
            // Same text as "alreadyissued" except that it uses %username% where that one uses
            // %user%.
            Strings.SafeAdd("alreadyissued2",
                "Hey %username% you have already issued a challenge for %songname% on %difficulty%");
            Strings.SafeAdd("alreadybeating",
                "Hate to break it to ya %user%, but %me% is already beating you on %songname% on %difficulty% by %pointdiff% points!");
            Strings.SafeAdd("issuednotplayed",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they don't think you'll be able to beat it!");
            Strings.SafeAdd("issuedplayed",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they're beating you by %pointdiff% points!");
            Strings.SafeAdd("notlinked",
                "%user% you need to link your twitch on the Versus website before you can issue challenges.");
            Strings.SafeAdd("invalidsong", "%user% the song key %songkey% was not found");
            Strings.SafeAdd("multiplesongs",
                "%user% multiple verions of \"%songname%\" were found, pick one from %validsongkeys% and try again");
            Strings.SafeAdd("usernotplayed", "%user% you have not played \"%songname%\" yet, post a score, and try again!");
            Strings.SafeAdd("accept",
                "Hey %username%! %me% has accepted your challenge for %songname% on %difficulty%");
            Strings.SafeAdd("concede",
                "You did it %username% you made %me% concede to your challenge for %songname% on %difficulty%");
            Strings.SafeAdd("beat",
                "Hey %username% better luck next time, %me% just beat your %songname% on %difficulty% challenge :(");
            Strings.SafeAdd("lost",
                "Hey %username% you bested %me% on %songname% on %difficulty%, this time...");
            Strings.SafeAdd("failed",
                "Hey %username%, %me% couldn't even finish the song, you win %songname% on %difficulty%, this time...");
            Strings.SafeAdd("streamernotlinked",
                "%user%, %me% has not linked their twitch yet, unable to add your challenge :(");
            // Placeholders for one queued challenge: song name, user, difficulty and game mode.
            Strings.SafeAdd("queueline", "%songname% (%username% on %difficulty%, %gamemode%)");
            Strings.SafeAdd("summarybeatlost",
                "Good news and bad news, %me% just beat %beat% other challenges, but also lost %lost%");
            Strings.SafeAdd("summarybeat",
                "Well look at that %me% just beat %beat% other challenges");
            Strings.SafeAdd("summarylost",
                "Sad news I'm afraid, %me% just lost %lost% other challenges");
            Strings.SafeAdd("summaryfailed",
                "Such a sad state of affairs, %me% just failed %fail% other challenges");
            Strings.SafeAdd("currentchallenge",
                "Hey %username%, %me% is already trying to beat your %songname% on %difficulty% challenge");
            Strings.SafeAdd("retry",
                "Hey %username%, %me% is is giving your %songname% on %difficulty% challenge another go!");
            Strings.SafeAdd("nocurrentchallenge", "%me% is currently not doing a challenge");
            Strings.SafeAdd("showcurrentchallenge",
                "Attempting to show %username% who's boss on %songname% (%difficulty%) https://bsaber.com/songs/%songkey%");
            Strings.SafeAdd("ignorechallenge", "%songname% (%songkey%) was added to global ignore by %user%");
            Strings.SafeAdd("alreadyignored", "%songname% (%songkey%) is already ignored %user%");
            Strings.SafeAdd("invaliddiffmode", "%user%, \"%param%\" is not a valid difficulty, or game mode");
            Strings.SafeAdd("invalidgamemode",
                "%user%, invalid game mode, valid options are \"%validgamemodes%\"");
            Strings.SafeAdd("noclawsmod", "%user%, %me% does not have the Claws mod installed");
            Strings.SafeAdd("nomaulmod", "%user%, %me% does not have the Darth Maul mod installed");
            //updates
            Strings.SafeUpdate("help",
                "So you want to challenge me %user%?! You need to be using Versus, and have your twitch linked first, then you can issue a !challenge <song key> [difficulty]",
                "So you want to challenge me %user%?! You need to be using Versus, and have your twitch linked first, then you can issue a !challenge <song key> [difficulty] [mode]");
            // The third text equals the "queueline" default given above.
            Strings.SafeUpdate("queueline",
                "%songname% (%username% on %difficulty%)",
                "%songname% (%username% on %difficulty%, %gamemode%)");

            //Darthmaul
            Strings.SafeAdd("usernotplayedmaul",
                "%user% you have not bested \"%songname%\" yet, do battle against oneself and then try again!");
            Strings.SafeAdd("acceptmaul",
                "I will have my revenge %username%! %songname% on %difficulty% will be mine once again!");
            Strings.SafeAdd("concedemaul",
                "The force is not with me %username% so I concede to your challenge for %songname% on %difficulty%");
            Strings.SafeAdd("beatmaul",
                "%me% finds your lack of faith disturbing, %username%. I just beat your %songname% on %difficulty% challenge :(");
            Strings.SafeAdd("lostmaul", "Hey %username% the force was strong with you on %songname% on %difficulty%");
            Strings.SafeAdd("failedmaul",
                "Hey %username%, %me% couldn't even finish the song, you win %songname% on %difficulty%, this time...");
            Strings.SafeAdd("alreadyissuedmaul",
                "Hey %user% the battle for %songname% on %difficulty% is already being prepared");
            Strings.SafeAdd("alreadybeatingmaul",
                "You may think I am evil %user%. I am not. I am efficient. %songname% on %difficulty% has already been conquered! (%pointdiff% points!)");
            Strings.SafeAdd("issuednotplayedmaul",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they don't think you'll be able to beat it!");
            Strings.SafeAdd("issuedplayedmaul",
                "You will pay for your insolence %user%, %songname% on %difficulty% will not go unchecked (%pointdiff% points!)");
            Strings.SafeAdd("summarybeatlostmaul",
                "Hey, kid... You win some and lose some. %me% just beat %beat% other challenges, but also lost %lost%");
            Strings.SafeAdd("summarybeatmaul",
                "Well look at that %me% just beat %beat% other Jedi's challenges");
            Strings.SafeAdd("summarylostmaul",
                "You cant win every battle, padawan I'm afraid, %me% just lost %lost% other challenges");
            Strings.SafeAdd("summaryfailedmaul",
                "Such a sad state of affairs, %me% just failed %fail% other challenges");
            Strings.SafeAdd("currentchallengemaul",
                "Hey %username%, %me% the battle has already begun for %songname% on %difficulty% challenge");
            Strings.SafeAdd("retrymaul",
                "Don't boast yet %username%, it's a big galaxy and I have a lot of free time. Let's try it again.");

            //Claws
            Strings.SafeAdd("usernotplayedclaws",
                "%user% you have not played \"%songname%\" yet, sharpen your claws, post a score, and try again!");
            Strings.SafeAdd("acceptclaws",
                "%me% channels his inner wolf, and accepts %username%'s challenge for %songname% on %difficulty%");
            Strings.SafeAdd("concedeclaws",
                "This wont cut it %username%, I concede your challenge for %songname% on %difficulty%");
            Strings.SafeAdd("beatclaws",
                "Ha! %username%, maybe next time I wont slash you score like I did for %songname% on %difficulty%");
            Strings.SafeAdd("lostclaws",
                "Hey %username%, these claws were not sharp enough for %songname% on %difficulty%, this time...");
            Strings.SafeAdd("failedclaws",
                "Hey %username%, I could't cut it. You win %songname% on %difficulty%, this time...");
            Strings.SafeAdd("alreadyissuedclaws",
                "Hey %user% you have already issued a challenge for %songname% on %difficulty%");
            Strings.SafeAdd("alreadybeatingclaws",
                "Hate to break it to ya %user%, but %me% is already beating you on %songname% on %difficulty% by %pointdiff% points!");
            Strings.SafeAdd("issuednotplayedclaws",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they don't think you'll be able to beat it!");
            Strings.SafeAdd("issuedplayedclaws",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they're beating you by %pointdiff% points!");
            Strings.SafeAdd("summarybeatlostclaws",
                "Good news and bad news, %me% just beat %beat% other challenges, but also lost %lost%");
            Strings.SafeAdd("summarybeatclaws",
                "Well look at that %me% just beat %beat% other challenges");
            Strings.SafeAdd("summarylostclaws",
                "Sad news I'm afraid, %me% just lost %lost% other challenges");
            Strings.SafeAdd("summaryfailedclaws",
                "Such a sad state of affairs, %me% just failed %fail% other challenges");
            Strings.SafeAdd("currentchallengeclaws",
                "Hey %username%, %me% is already trying to beat your %songname% on %difficulty% challenge");
            Strings.SafeAdd("retryclaws",
                "Hey %username%, %me% is is giving your %songname% on %difficulty% challenge another go!");

            //Golf
            Strings.SafeAdd("usernotplayedgolf",
                "%user% you have not played \"%songname%\" yet. At least tee off first and then try again!");
            Strings.SafeAdd("acceptgolf",
                "Hey %username%! %me% has tee'd up and ready for your %songname% on %difficulty% challenge");
            Strings.SafeAdd("concedegolf",
                "Well, %username%, I'm not allowed back on that course, therefore I must concede the %songname% on %difficulty% challenge!");
            Strings.SafeAdd("beatgolf",
                "-golf claps- Better luck next time %username%, %me% just aced the %songname% on %difficulty% hole :(");
            Strings.SafeAdd("lostgolf",
                "Ouch %username%! somewhere on the back nine of %songname% on %difficulty%, I was over par too much.");
            Strings.SafeAdd("failedgolf",
                "OMG %username%, %me% lost their ball on hole 8, you win %songname% on %difficulty%, this time...");
            Strings.SafeAdd("alreadyissuedgolf",
                "Hey %user% you have already issued a challenge for %songname% on %difficulty%");
            Strings.SafeAdd("alreadybeatinggolf",
                "Hate to break it to ya %user%, but %me% is already ranked higher than you on %songname% on %difficulty% by %pointdiff% points!");
            Strings.SafeAdd("issuednotplayedgolf",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they don't think you'll be able to beat it!");
            Strings.SafeAdd("issuedplayedgolf",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they're beating you by %pointdiff% points!");
            Strings.SafeAdd("summarybeatlostgolf",
                "Good news and bad news, %me% just beat %beat% other challenges, but also lost %lost%");
            Strings.SafeAdd("summarybeatgolf",
                "Well look at that %me% just beat %beat% other challenges");
            Strings.SafeAdd("summarylostgolf",
                "Sad news I'm afraid, %me% just lost %lost% other challenges");
            Strings.SafeAdd("summaryfailedgolf",
                "Such a sad state of affairs, %me% just failed %fail% other challenges");
            Strings.SafeAdd("currentchallengegolf",
                "Hey %username%, %me% is already on the front 9 of %songname% on %difficulty%");
            Strings.SafeAdd("retrygolf",
                "Hey %username%, %me% is taking a mulligan on %songname% on %difficulty%!");
            // The third text equals the "acceptgolf" default just above; the second differs by a
            // repeated "has".
            Strings.SafeUpdate("acceptgolf",
                "Hey %username%! %me% has has tee'd up and ready for your %songname% on %difficulty% challenge",
                "Hey %username%! %me% has tee'd up and ready for your %songname% on %difficulty% challenge");

            // The third text equals the "invalidsongkey" default given earlier.
            Strings.SafeUpdate("invalidsongkey",
                "%user% song key is not valid, must be either ### or ###-### format",
                "%user% song key is not valid, must be hexadecimal format");
            // %mode% names the mode that is turned off.
            Strings.SafeAdd("modedisabled", "%user% is not accepting %mode% challenges");
            // The length bounds are given in minutes in the text; %length% is shown next to the
            // song key.
            Strings.SafeAdd("minlength",
                "%user%, \"%songname%\" (%songkey%, %length%) is below the minimum length of %min% minutes");
            Strings.SafeAdd("maxlength",
                "%user%, \"%songname%\" (%songkey%, %length%) is above the maximum length of %max% minutes");
            // The third text equals the "showcurrentchallenge" default given earlier.
            Strings.SafeUpdate("showcurrentchallenge",
                "Attempting to show %username% who's boss on %songname% (%difficulty, %songkey%)",
                "Attempting to show %username% who's boss on %songname% (%difficulty%) https://bsaber.com/songs/%songkey%");

            //Spear
            Strings.SafeAdd("usernotplayedspear",
                "%user% you have not played \"%songname%\" yet. At least tee off first and then try again!");
            Strings.SafeAdd("acceptspear",
                "En Garde, %username%! %me% has accepted your challenge to spear %songname% on %difficulty%");
            Strings.SafeAdd("concedespear",
                "Your technique is too advanced, %username%. %me% concedes your challenge to beat %songname% on %difficulty%");
            Strings.SafeAdd("beatspear",
                "%username%, it appears your weapon is not as sharp as you thought. %me% just won %songname% on %difficulty% challenge!");
            Strings.SafeAdd("lostspear",
                "I cannot, %username%! It appears your skills are better than mine for %songname% on %difficulty%, until I try again");
            Strings.SafeAdd("failedspear",
                "%username%, %me% I cant even keep a grip on my weapon. %songname% on %difficulty% is your tophy... for now");
            Strings.SafeAdd("alreadyissuedspear",
                "Hey %user% you have already issued a challenge for %songname% on %difficulty%");
            Strings.SafeAdd("alreadybeatingspear",
                "Hate to break it to ya %user%, but %me% is already ranked higher than you on %songname% on %difficulty% by %pointdiff% points!");
            Strings.SafeAdd("issuednotplayedspear",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they don't think you'll be able to beat it!");
            Strings.SafeAdd("issuedplayedspear",
                "%user% has just issued a challenge for %songname% on %difficulty% (%formattedrating%), they're beating you by %pointdiff% points!");
            Strings.SafeAdd("summarybeatlostspear",
                "Good news and bad news, %me% just beat %beat% other challenges, but also lost %lost%");
            Strings.SafeAdd("summarybeatspear",
                "Well look at that %me% just beat %beat% other challenges");
            Strings.SafeAdd("summarylostspear",
                "Sad news I'm afraid, %me% just lost %lost% other challenges");
            Strings.SafeAdd("summaryfailedspear",
                "Such a sad state of affairs, %me% just failed %fail% other challenges");
            Strings.SafeAdd("currentchallengespear",
                "Hey %username%, %me% is already on the front 9 of %songname% on %difficulty%");
            Strings.SafeAdd("retryspear",
                "'I am not defeated, %username%!' %me% has stepped back, asserted their stance, and will attempt %songname% on %difficulty% again!");
            
            // Song Request Manager
            Strings.SafeAdd("srmblacklisted", "%songkey% is blacklisted by SRM %user%!");
            Strings.SafeAdd("srmlimituserrequeststosession", "You've already used %requests% requests this stream. Subscribers are limited to %requestLimit%.");
            Strings.SafeAdd("srmlimituserrequests", "You already have %requests% on the queue. You can add another once one is played. Subscribers are limited to %requestLimit%.");
            
        }
    }
}
