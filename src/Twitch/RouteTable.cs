using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Versus.Twitch.Enums;

namespace Versus.Twitch
{
    /// <summary>
    /// The chat commands: one route per [Command] template. A line matches a route with the same
    /// number of segments whose literal segments are equal, ignoring case; the parameter segments
    /// capture the text as written, empty ones included. A route is taken only when the user's
    /// level is at least the route's MinLevel.
    /// </summary>
    public class RouteTable
    {
        public IEnumerable<Route> Routes { get; private set; }

        public static RouteTable Create(MethodInfo[] methods) => new RouteTable
        {
            Routes = methods
                .SelectMany(m => m.GetCustomAttributes<CommandAttribute>().Select(a => new Route(RouteTemplate.Parse(a.Template), m, a.MinLevel)))
                .ToList()
        };

        public bool Route(RouteContext context)
        {
            var segments = RouteTemplate.Split(context.Line);
            foreach (var route in Routes)
            {
                var parameters = route.Template.Match(segments);
                if (parameters == null) continue;
                if ((int)context.User.UserLevel < (int)route.MinLevel)
                {
                    Plugin.Log.Debug($"{context.User.UserName} is not allowed to use {context.Line}");
                    return false;
                }
                context.Method = route.Method;
                context.Parameters = parameters;
                return true;
            }
            return false;
        }
    }

    public class Route
    {
        public RouteTemplate Template { get; }
        public MethodInfo Method { get; }
        public UserLevel MinLevel { get; }

        public Route(RouteTemplate template, MethodInfo method, UserLevel minLevel)
        {
            Template = template;
            Method = method;
            MinLevel = minLevel;
        }
    }

    public class RouteTemplate
    {
        public IReadOnlyList<TemplateSegment> Segments { get; private set; }

        internal static string[] Split(string line) => (line.StartsWith("/") ? line.Substring(1) : line).Split('/');

        public static RouteTemplate Parse(string template) => new RouteTemplate
        {
            Segments = Split(template).Select(s => s.StartsWith("{") && s.EndsWith("}")
                ? new TemplateSegment(s.Substring(1, s.Length - 2), true)
                : new TemplateSegment(s, false)).ToList()
        };

        /// <summary>The captured parameters, or null when the line doesn't fit this template.</summary>
        internal List<RouteValue> Match(string[] segments)
        {
            if (segments.Length != Segments.Count) return null;
            var values = new List<RouteValue>();
            for (int i = 0; i < segments.Length; i++)
            {
                var templateSegment = Segments[i];
                if (templateSegment.IsParameter) values.Add(new RouteValue(templateSegment.Value, segments[i]));
                else if (!string.Equals(templateSegment.Value, segments[i], StringComparison.OrdinalIgnoreCase)) return null;
            }
            return values;
        }
    }

    public class TemplateSegment
    {
        public string Value { get; }
        public bool IsParameter { get; }

        public TemplateSegment(string value, bool isParameter)
        {
            Value = value;
            IsParameter = isParameter;
        }
    }

    public class RouteValue
    {
        public string Name { get; }
        public object Value { get; }

        public RouteValue(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class RouteContext
    {
        public string Line { get; }
        public ChatUser User { get; }
        public MethodInfo Method { get; internal set; }
        public IList<RouteValue> Parameters { get; internal set; }

        public RouteContext(string line, ChatUser user)
        {
            Line = line;
            User = user;
        }
    }
}
