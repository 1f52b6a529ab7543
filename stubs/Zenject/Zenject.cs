// Stand-in for Zenject and SiraUtil: a dependency-injection container with a parent, the binder
// chains the installers use, [Inject] members, constructor injection, IInitializable and IDisposable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ModestTree
{
    public static class Assert { public static void That(bool condition) { if (!condition) throw new Exception("Assert hit"); } }
}

namespace Zenject
{
    public interface IInitializable { void Initialize(); }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute { public bool Optional { get; set; } }

    public abstract class Installer
    {
        public DiContainer Container { get; internal set; }
        public abstract void InstallBindings();
    }

    internal enum Source { New, Instance, ComponentOnRoot, ComponentOnNewGameObject, ViewController }

    internal class Binding
    {
        internal readonly List<Type> Contracts = new List<Type>();
        internal Type Concrete;
        internal Source Source = Source.New;
        internal object Instance;
        internal bool Single, NonLazy, Made;
        internal object[] Args = Array.Empty<object>();
    }

    public class ConcreteIdArgConditionCopyNonLazyBinder
    {
        internal readonly Binding binding;
        internal ConcreteIdArgConditionCopyNonLazyBinder(Binding b) { binding = b; }
        public void NonLazy() => binding.NonLazy = true;
        public ConcreteIdArgConditionCopyNonLazyBinder WithArguments(params object[] args) { binding.Args = args; return this; }
    }
    public class ScopeConcreteIdArgConditionCopyNonLazyBinder : ConcreteIdArgConditionCopyNonLazyBinder
    {
        internal ScopeConcreteIdArgConditionCopyNonLazyBinder(Binding b) : base(b) { }
        public ConcreteIdArgConditionCopyNonLazyBinder AsSingle() { binding.Single = true; return this; }
    }
    public class FromBinder : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal FromBinder(Binding b) : base(b) { }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNewComponentOnRoot() { binding.Source = Source.ComponentOnRoot; return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNewComponentOnNewGameObject() { binding.Source = Source.ComponentOnNewGameObject; return this; }
        internal ScopeConcreteIdArgConditionCopyNonLazyBinder AsViewController() { binding.Source = Source.ViewController; return this; }
    }
    public class FromBinderGeneric<T> : FromBinder
    {
        internal FromBinderGeneric(Binding b) : base(b) { }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(T instance) { binding.Source = Source.Instance; binding.Instance = instance; return this; }
    }
    public class ConcreteIdBinderGeneric<T> : FromBinderGeneric<T>
    {
        internal ConcreteIdBinderGeneric(Binding b) : base(b) { }
    }
    public class FromBinderNonGeneric : FromBinder
    {
        internal FromBinderNonGeneric(Binding b) : base(b) { }
    }

    public class DiContainer
    {
        private readonly List<Binding> _bindings = new List<Binding>();
        private readonly List<object> _made = new List<object>();
        public DiContainer ParentContainer { get; }
        private GameObject _root;

        public DiContainer(DiContainer parent = null) { ParentContainer = parent; }

        private Binding Add(Type concrete, IEnumerable<Type> contracts)
        {
            var b = new Binding { Concrete = concrete };
            b.Contracts.AddRange(contracts);
            _bindings.Add(b);
            return b;
        }

        public ConcreteIdBinderGeneric<T> Bind<T>() => new ConcreteIdBinderGeneric<T>(Add(typeof(T), new[] { typeof(T) }));
        public FromBinderNonGeneric BindInterfacesAndSelfTo<T>() =>
            new FromBinderNonGeneric(Add(typeof(T), new[] { typeof(T) }.Concat(typeof(T).GetInterfaces())));
        public void BindInstance<T>(T instance) => Bind<T>().FromInstance(instance).AsSingle();

        private Binding Find(Type t)
        {
            // The first binding that lists the contract wins, here or in the nearest parent that
            // has one; real Zenject throws on Resolve when it finds more than one match.
            var b = _bindings.FirstOrDefault(x => x.Contracts.Contains(t));
            return b ?? ParentContainer?.Find(t);
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));
        public object Resolve(Type t)
        {
            var b = Find(t) ?? throw new InvalidOperationException($"Unable to resolve '{t.Name}'.");
            return Get(b);
        }

        private object Get(Binding b)
        {
            if (b.Made) return b.Instance;
            var owner = _bindings.Contains(b) ? this : ParentContainer;
            while (!owner._bindings.Contains(b)) owner = owner.ParentContainer;
            return owner.Make(b);
        }

        private object Make(Binding b)
        {
            object obj;
            switch (b.Source)
            {
                // An object given through FromInstance is returned as it is, with no [Inject]
                // members filled, whereas Zenject injects such instances.
                case Source.Instance:
                    b.Made = true;
                    return b.Instance;
                case Source.New:
                    obj = Instantiate(b.Concrete, b.Args, b);
                    return obj;
                default:
                    GameObject go;
                    if (b.Source == Source.ComponentOnRoot)
                    {
                        _root ??= new GameObject("SceneContext");
                        go = new GameObject(b.Concrete.Name, false);
                        go.SetActive(false);
                        go.transform.SetParent(_root.transform, false);
                    }
                    else
                    {
                        go = new GameObject(b.Concrete.Name, false);
                        go.SetActive(false);
                    }
                    var c = go.AddComponent(b.Concrete);
                    Remember(b, c);
                    Inject(c);
                    if (b.Source != Source.ViewController) go.SetActive(true);
                    return c;
            }
        }

        private void Remember(Binding b, object o)
        {
            if (b != null && b.Single) { b.Instance = o; b.Made = true; }
            _made.Add(o);
        }

        public T Instantiate<T>(params object[] extraArgs) => (T)Instantiate(typeof(T), extraArgs, null);
        public object Instantiate(Type type, object[] extraArgs) => Instantiate(type, extraArgs, null);
        internal object Instantiate(Type type, object[] extraArgs, Binding b)
        {
            var ctor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderByDescending(c => c.GetCustomAttribute<InjectAttribute>() != null).ThenByDescending(c => c.IsPublic).ThenByDescending(c => c.GetParameters().Length).First();
            var extra = (extraArgs ?? Array.Empty<object>()).ToList();
            var args = ctor.GetParameters().Select(p =>
            {
                var e = extra.FirstOrDefault(x => x != null && p.ParameterType.IsInstanceOfType(x));
                if (e != null) { extra.Remove(e); return e; }
                return Resolve(p.ParameterType);
            }).ToArray();
            var obj = ctor.Invoke(args);
            Remember(b, obj);
            Inject(obj);
            return obj;
        }

        /// <summary>Fills [Inject] fields, properties and methods, those of base classes too.</summary>
        public void Inject(object obj)
        {
            var types = new List<Type>();
            for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType) types.Insert(0, t);
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var t in types)
            {
                // The Optional flag is never read: a member that can't be resolved throws here,
                // where Zenject leaves an optional member at its default.
                foreach (var f in t.GetFields(F).Where(f => f.IsDefined(typeof(InjectAttribute))))
                    f.SetValue(obj, Resolve(f.FieldType));
                foreach (var p in t.GetProperties(F).Where(p => p.IsDefined(typeof(InjectAttribute))))
                    (p.GetSetMethod(true) != null ? (Action)(() => p.SetValue(obj, Resolve(p.PropertyType))) : () => { })();
            }
            foreach (var t in types)
                foreach (var m in t.GetMethods(F).Where(m => m.IsDefined(typeof(InjectAttribute))))
                    m.Invoke(obj, m.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }

        /// <summary>Runs an installer, makes the non-lazy and initializable bindings and initializes them.</summary>
        public void Install(Installer installer)
        {
            installer.Container = this;
            installer.InstallBindings();
        }

        public void ResolveRoots()
        {
            foreach (var b in _bindings.ToList())
                if (b.NonLazy || b.Contracts.Contains(typeof(IInitializable)) || b.Contracts.Contains(typeof(IDisposable)))
                    Get(b);
            foreach (var b in _bindings.ToList())
                if (b.Contracts.Contains(typeof(IInitializable))) ((IInitializable)Get(b)).Initialize();
        }

        public void DisposeAll()
        {
            foreach (var b in _bindings.Where(b => b.Made && b.Contracts.Contains(typeof(IDisposable))).Reverse().ToList()) ((IDisposable)b.Instance).Dispose();
            if (_root) UnityEngine.Object.Destroy(_root);
        }
    }
}

namespace SiraUtil
{
    using global::Zenject;
    public static class Extensions
    {
        public static ScopeConcreteIdArgConditionCopyNonLazyBinder FromNewComponentAsViewController(this FromBinder binder) => binder.AsViewController();
    }
}

namespace SiraUtil.Zenject
{
    using global::Zenject;

    public class InstallBuilder
    {
        public Type Type { get; }
        public object[] Parameters { get; private set; } = Array.Empty<object>();
        internal InstallBuilder(Type t) { Type = t; }
        public InstallBuilder WithParameters(params object[] parameters) { Parameters = parameters; return this; }
    }

    /// <summary>Collects the plugin's installers; the loader runs them when it builds each scene.</summary>
    public class Zenjector
    {
        public readonly List<InstallBuilder> App = new List<InstallBuilder>();
        public readonly List<InstallBuilder> Menu = new List<InstallBuilder>();
        public readonly List<InstallBuilder> Game = new List<InstallBuilder>();
        public InstallBuilder OnApp<T>() where T : Installer { var b = new InstallBuilder(typeof(T)); App.Add(b); return b; }
        public InstallBuilder OnMenu<T>() where T : Installer { var b = new InstallBuilder(typeof(T)); Menu.Add(b); return b; }
        public InstallBuilder OnGame<T>() where T : Installer { var b = new InstallBuilder(typeof(T)); Game.Add(b); return b; }

        public static void Install(DiContainer container, IEnumerable<InstallBuilder> builders)
        {
            foreach (var b in builders) container.Install((Installer)container.Instantiate(b.Type, b.Parameters));
            container.ResolveRoots();
        }
    }
}
