// Stand-in for the host product's plug-in contract: only what the collector uses.
using System.Collections.Generic;

namespace CollectorProtocols.DataObjects
{
    public interface IPluginInterface
    {
        ulong Initialize(object initializeObject);
        object ProcessData(string dataProtocol, object inputObject, bool expectResults, string senderName, bool sync);
        ulong UnInitialize(object uninitializeObject);
    }

    /// <summary>What the host hands to Initialize: the protocols a plug-in answers to and the host's services.</summary>
    public class ConfigurationObject
    {
        public List<string> DataProtocols { get; } = new List<string>();
        public IPluginInterface ServiceProvider { get; set; }
    }
}
