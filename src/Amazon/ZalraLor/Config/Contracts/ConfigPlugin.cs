using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Base of a configuration plug-in: the host applies it with a context and its arguments, and
    /// may ask it to stop.
    /// </summary>
    public abstract class ConfigPlugin
    {
        public abstract string FriendlyName { get; }

        public abstract Result Apply(PluginApplyContext applyContext, PluginArgs pluginArgs);

        public abstract void RequestStop(StopType stopType);
    }

    /// <summary>
    /// What the host hands to a plug-in for one Apply.
    /// </summary>
    public class PluginApplyContext
    {
        public ILogger Log { get; set; }
        public string WorkingDirectory { get; set; }
        public string DocumentId { get; set; }
        public FrameworkMetadata FrameworkMetadata { get; set; }
    }

    /// <summary>
    /// The host's stop timeouts, in seconds.
    /// </summary>
    public class FrameworkMetadata
    {
        public int SoftStopTimeoutInSeconds { get; set; }
        public int HardStopTimeoutInSeconds { get; set; }
    }
}
