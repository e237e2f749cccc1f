// Stand-in for the host program's SDK (TagSourceLibrary), which no registry serves: only what
// the plug-in uses, plus the one entry a host calls to read a source.
using System.Collections.Generic;
using TagSourceLibrary.Data;

namespace TagSourceLibrary
{
    /// <summary>
    /// The settings of one source; each plug-in has its own.
    /// </summary>
    public interface ISourceConfig
    {
    }

    public abstract class TagsSourceBase
    {
        public string ConfigPath { get; set; }
        public string SourceName { get; set; }

        /// <summary>
        /// Structure layouts by name; the file readers key them upper-cased, the online reader as
        /// the controller spells the type, so keys ignore case.
        /// </summary>
        public Dictionary<string, Structure> Structures { get; } = new Dictionary<string, Structure>(System.StringComparer.OrdinalIgnoreCase);

        public abstract ISourceConfig Config { get; }

        protected abstract Tag[] GetTags();

        /// <summary>
        /// What the host calls to read the source: the config is loaded first, then the tags.
        /// </summary>
        public Tag[] ReadTags()
        {
            _ = Config;
            return GetTags();
        }
    }

    public static class Tracer
    {
        public static void Exception(string message)
        {
            System.Console.Error.WriteLine(message);
        }

        public static void Exception(string message, System.Exception exception)
        {
            System.Console.Error.WriteLine(message + ": " + exception);
        }
    }
}
