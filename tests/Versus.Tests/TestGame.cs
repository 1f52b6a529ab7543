using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Newtonsoft.Json;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Versus.Tests
{
    /// <summary>A temporary game folder with the plugin loaded into the stand-in game, as the Host does it.</summary>
    public sealed class TestGame : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "versus-test-" + Guid.NewGuid().ToString("N"));
        public readonly StringBuilder Log = new StringBuilder();
        public GameHost Host { get; private set; }

        public string DataPath => Path.Combine(Folder, "UserData", "Versus");
        public string Data(string file) => Path.Combine(DataPath, file);

        public TestGame() { Directory.CreateDirectory(Folder); }

        public TestGame WithFile(string relative, string text)
        {
            var path = Path.Combine(Folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return this;
        }

        public TestGame WithJson(string relative, object value) => WithFile(relative, JsonConvert.SerializeObject(value));

        public TestGame Start()
        {
            IPA.Utilities.UnityGame.InstallPath = Folder;
            ResetPluginStatics();
            Host = GameHost.Start(Folder, typeof(Plugin).Assembly, line => { lock (Log) Log.AppendLine(line); });
            return this;
        }

        /// <summary>
        /// The game loads the plugin once per process; each test game gets it as freshly loaded, with
        /// its static fields back at their initial values for this game folder.
        /// </summary>
        private static void ResetPluginStatics()
        {
            const BindingFlags S = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var types = typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters).ToList();
            foreach (var t in types) System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            foreach (var f in types.SelectMany(t => t.GetFields(S)).Where(f => !f.IsLiteral && !f.IsInitOnly))
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            // An initializer may read another type's statics, so the ones that fail are tried again.
            for (int pass = 0; pass < 3 && types.Count > 0; pass++)
                types = types.Where(t =>
                {
                    try { Rerun(t.TypeInitializer); return false; }
                    catch (Exception) { return true; }
                }).ToList();
        }

        // Reflection won't run a type initializer twice, so it is called from a dynamic method.
        private static void Rerun(ConstructorInfo typeInitializer)
        {
            if (typeInitializer == null) return;
            var method = new DynamicMethod("rerun", null, Type.EmptyTypes, typeInitializer.Module, true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Call, typeInitializer);
            il.Emit(OpCodes.Ret);
            ((Action)method.CreateDelegate(typeof(Action)))();
        }

        public T App<T>() => Host.App.Resolve<T>();
        public T Menu<T>() => Host.Menu.Resolve<T>();

        /// <summary>Starts and waits until the player is signed in and the friends are synced.</summary>
        public TestGame StartReady()
        {
            Start();
            Assert.True(Host.WaitUntil(() => App<PlayerInformation>().PlayerIsReady), "player not ready:\n" + Log);
            Host.Frames(5);
            return this;
        }

        public string Show() => Host.Show();

        public string Do(params string[] actions)
        {
            foreach (var a in actions) Host.Execute(a);
            return Host.Show();
        }

        public void Dispose()
        {
            Host?.Exit();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
