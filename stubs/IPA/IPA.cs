// Stand-in for the plugin loader BSIPA (IPA.*) and its SemVer type: the plugin attributes, the
// plugin list, a logger that writes to standard output, the game paths and the reflection helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SemVer
{
    /// <summary>BSIPA's version type; the real SemanticVersioning package does the work.</summary>
    public class Version : SemanticVersioning.Version
    {
        public Version(string input) : base(input) { }
        public static bool operator >=(Version a, Version b) => a.CompareTo(b) >= 0;
        public static bool operator <=(Version a, Version b) => a.CompareTo(b) <= 0;
        public static bool operator >(Version a, Version b) => a.CompareTo(b) > 0;
        public static bool operator <(Version a, Version b) => a.CompareTo(b) < 0;
    }
}

namespace IPA
{
    public enum RuntimeOptions { SingleStartInit, DynamicInit }
    /// <summary>
    /// The runtime options are dropped, whereas BSIPA keeps them on the attribute to decide how the
    /// plugin is initialized.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public class PluginAttribute : Attribute { public PluginAttribute(RuntimeOptions runtimeOptions) { } }
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)] public class InitAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class OnStartAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class OnExitAttribute : Attribute { }
}

namespace IPA.Config.Stores
{
    public static class GeneratedStore { }
}

namespace IPA.Utilities.Async
{
    public static class UnityMainThreadTaskScheduler { }
}

namespace IPA.Loader
{
    public class PluginMetadata
    {
        public string Name { get; internal set; }
        public string Id { get; internal set; }
        public SemVer.Version Version { get; internal set; }
        public Assembly Assembly { get; internal set; }
    }

    public static class PluginManager
    {
        private static readonly List<PluginMetadata> Plugins = new List<PluginMetadata>();

        /// <summary>Registers a loaded plugin: by the manifest embedded in its assembly, or by name for another mod.</summary>
        public static PluginMetadata Register(Assembly assembly)
        {
            var res = assembly.GetManifestResourceNames().First(n => n.EndsWith("manifest.json"));
            using var reader = new StreamReader(assembly.GetManifestResourceStream(res));
            var json = Newtonsoft.Json.Linq.JObject.Parse(reader.ReadToEnd());
            var meta = new PluginMetadata { Name = (string)json["name"], Id = (string)json["id"], Version = new SemVer.Version((string)json["version"]), Assembly = assembly };
            Plugins.RemoveAll(p => p.Name == meta.Name);
            Plugins.Add(meta);
            return meta;
        }
        public static void Register(string name, string id = null, string version = "1.0.0")
        {
            Plugins.RemoveAll(p => p.Name == name);
            Plugins.Add(new PluginMetadata { Name = name, Id = id ?? name, Version = new SemVer.Version(version) });
        }
        public static void Clear() => Plugins.Clear();

        public static PluginMetadata GetPlugin(string name) => Plugins.FirstOrDefault(p => p.Name == name);
        public static PluginMetadata GetPluginFromId(string id) => Plugins.FirstOrDefault(p => p.Id == id);
    }
}

namespace IPA.Logging
{
    public class Logger
    {
        private readonly string _name;
        public Logger(string name) { _name = name; }
        public static Action<string> Sink = s => Console.WriteLine(s);
        /// <summary>
        /// Each line goes only to Sink, which is standard output unless replaced, as "[level @ time
        /// | name] message"; BSIPA's logger also writes to its log files.
        /// </summary>
        private void Write(string level, string m) { lock (Sink) Sink($"[{level} @ {DateTime.Now:HH:mm:ss} | {_name}] {m}"); }
        public void Critical(string m) => Write("CRITICAL", m);
        public void Critical(Exception e) => Write("CRITICAL", e.ToString());
        public void Error(string m) => Write("ERROR", m);
        public void Error(Exception e) => Write("ERROR", e.ToString());
        public void Warn(string m) => Write("WARNING", m);
        public void Warn(Exception e) => Write("WARNING", e.ToString());
        public void Info(string m) => Write("INFO", m);
        public void Info(Exception e) => Write("INFO", e.ToString());
        public void Notice(string m) => Write("NOTICE", m);
        public void Debug(string m) => Write("DEBUG", m);
        public void Debug(Exception e) => Write("DEBUG", e.ToString());
        public void Trace(string m) => Write("TRACE", m);
    }
}

namespace IPA.Utilities
{
    public static class UnityGame
    {
        /// <summary>The game folder; the loader sets it before any plugin is loaded.</summary>
        public static string InstallPath { get; set; } = Directory.GetCurrentDirectory();
        public static string UserDataPath => Path.Combine(InstallPath, "UserData");
    }

    public static class ReflectionUtil
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static FieldInfo Field(Type t, string name, Type u)
        {
            var f = t.GetField(name, Declared) ?? throw new MissingFieldException(t.Name, name);
            if (!f.FieldType.IsAssignableFrom(u) && !u.IsAssignableFrom(f.FieldType))
                throw new ArgumentException($"Field {t.Name}.{name} is {f.FieldType.Name}, not {u.Name}");
            return f;
        }
        public static U GetField<U, T>(this T obj, string fieldName) => (U)Field(typeof(T), fieldName, typeof(U)).GetValue(obj);
        public static void SetField<T, U>(this T obj, string fieldName, U value) => Field(typeof(T), fieldName, typeof(U)).SetValue(obj, value);
        public static U InvokeMethod<U, T>(this T obj, string methodName, params object[] args)
        {
            var m = typeof(T).GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingMethodException(typeof(T).Name, methodName);
            return (U)m.Invoke(obj, args);
        }
    }
}
