/*
 * Declares six launcher connectivity states, with Checking as the zero member and so the default
 * value.
 */
using System.Text.Json;
using SoltaLor.ViewModels;

namespace SoltaLor.Services;

public enum LauncherConnectivityState
{
    Checking,
    Online,
    Maintenance,
    ServerOffline,
    NoInternet,
    ConnectionError
}
