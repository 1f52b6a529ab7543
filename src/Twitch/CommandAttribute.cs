using System;
using Versus.Enums;
using Versus.Models;
using Versus.Twitch.Enums;
using Versus.Twitch.Models;

namespace Versus.Twitch
{
    /// <summary>
    /// AllowMultiple lets one method answer to several templates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        /// <summary>
        /// Message template that defines the command
        /// Example: "sr {SongIdentifier}"
        /// An Exception will be thrown if template is null!
        /// </summary>
        public string Template { get; set; }

        /// <summary>
        /// Minimum permissions level required to execute the command
        /// </summary>
        public UserLevel MinLevel { get; set; }

        /// <summary>
        /// Command attribute
        /// </summary>
        /// <param name="template">Message template that defines the command</param>
        public CommandAttribute(string template)
        {
            // An empty template gets through; only null is rejected.
            if (template == null)
                throw new ArgumentNullException(nameof(template));

            Template = template;
        }
    }
}
