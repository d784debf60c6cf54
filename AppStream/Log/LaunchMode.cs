using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;

namespace AppStream.Log
{
    /// <summary>
    /// Indicates what launch mode the viewer is running in.
    ///
    /// Seamless = Direct connect to session
    /// </summary>
    public enum LaunchMode
    {
        /// <summary>
        /// None is 0, so an unset value reads as no launch mode. Seamless is 1 and Classic is 2.
        /// </summary>
        None = 0,
        Seamless,
        Classic
    }
}
