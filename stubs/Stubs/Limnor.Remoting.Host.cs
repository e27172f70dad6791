// Stand-in for the program's remoting host library: only the members that the parts call.
using System.ComponentModel;

namespace Limnor.Remoting.Host
{
    /// <summary>The root of a class that a remoting (WCF) service hosts.</summary>
    public class RemotingHost : Component
    {
        /// <summary>The name of the service contract interface.</summary>
        public string ContractInterfaceName { get; set; }
    }
}
