/*
 * Declares a single asynchronous check of whether an internet connection is available.
 */
namespace ObnoZa.Utils.Diagnostics;

public interface IConnectivityService
{
    Task<bool> HasInternetConnectionAsync();
}
