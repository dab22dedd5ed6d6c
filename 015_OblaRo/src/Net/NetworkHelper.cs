using System.Net.NetworkInformation;

namespace OblaRo.Net;

public static class NetworkHelper {
    /// <summary>
    /// Detect if the system has a working internet connection. Keep in mind that it is an exceptional condition if this returns false.
    /// Consuming code should fail gracefully no matter what, but access failure cases that are due to a network outage are not exceptional,
    /// it's an expected failure cases that users need always need to be able to recover from.
    /// Also, if this returns true, it needs to be followed up by a request to a network host as this only detects local interface connectivity.
    /// </summary>
    public static bool IsNetworkConnected() {
        // Returns true on the first interface that qualifies, so any one non-loopback, non-virtual
        // interface that is up counts as connected.
        foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
            // Ignore loopback and obviously virtual network interfaces, so that we don't interpret those as a valid network connection.
            if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && !networkInterface.Name.ToLower().Contains("virtual") &&
                !networkInterface.Description.ToLower().Contains("virtual") && networkInterface.OperationalStatus == OperationalStatus.Up)
                return true;
        }

        return false;
    }
}
