using System;
using System.IO;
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
            Host = GameHost.Start(Folder, typeof(Plugin).Assembly, line => { lock (Log) Log.AppendLine(line); });
            return this;
        }

        public void Dispose()
        {
            Host?.Exit();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
