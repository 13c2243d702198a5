// Stand-in for the Windows Runtime's Windows.Networking.Connectivity.NetworkInformation,
// which Mono lacks and no package serves for net48: NetworkStatusChanged is raised when
// System.Net.NetworkInformation.NetworkChange reports a change of address or availability.
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    /// <summary>ネットワーク状態変化のイベントハンドラ</summary>
    public delegate void NetworkStatusChangedEventHandler(object sender);

    /// <summary>ネットワーク情報</summary>
    public static class NetworkInformation
    {
        static NetworkInformation()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => NetworkStatusChanged?.Invoke(null);
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => NetworkStatusChanged?.Invoke(null);
        }

        /// <summary>ネットワーク状態が変化したときに発生する</summary>
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;
    }
}
