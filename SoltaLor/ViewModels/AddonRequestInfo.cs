/*
 * Holds one addon request as plain settable properties: a numeric id, character name, requester,
 * notes and a claim token.
 */
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using SoltaLor.Services;
using Avalonia.Platform;
using Avalonia.Media;

namespace SoltaLor.ViewModels;

public class AddonRequestInfo
{
    public int RequestId { get; set; }
    public string CharacterName { get; set; }
    public string RequestedBy { get; set; }
    public string Notes { get; set; }
    public string ClaimToken { get; set; }
}
