/*
 * Reports internet access as a completed task; only NetworkAccess.Internet counts as true, and any
 * lesser access returns false.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Networking;

namespace ObnoZa.Utils.Diagnostics;

public class ConnectivityService : IConnectivityService
{
    public Task<bool> HasInternetConnectionAsync()
    {
        var current = Connectivity.NetworkAccess;
        return Task.FromResult(current == NetworkAccess.Internet);
    }
}
