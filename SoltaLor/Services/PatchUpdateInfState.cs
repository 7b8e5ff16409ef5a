/*
 * Declares four patch update inf states: MatchesPatch, Damaged, Unverified and OtherClient.
 */
namespace SoltaLor.Services;

internal enum PatchUpdateInfState
{
    MatchesPatch,
    Damaged,
    Unverified,
    OtherClient,
}
