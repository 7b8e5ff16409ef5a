/*
 * Records where a requested install path came from: Default, Manual, or Fallback.
 */
namespace SoltaLor.Services;

public enum RequestedInstallPathSource
{
    Default,
    Manual,
    Fallback
}
