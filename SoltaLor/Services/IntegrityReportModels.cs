/*
 * Declares six integrity report phases: Idle, Running, Uploading, Completed, Failed and Cancelled.
 */
namespace SoltaLor.Services;

public enum IntegrityReportPhase
{
    Idle,
    Running,
    Uploading,
    Completed,
    Failed,
    Cancelled
}

