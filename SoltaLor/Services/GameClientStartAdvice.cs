/*
 * Immutable message with an optional action URL and its link text.
 */
namespace SoltaLor.Services;

internal sealed record GameClientStartAdvice(
    string Message,
    string? ActionUrl,
    string? ActionText);
