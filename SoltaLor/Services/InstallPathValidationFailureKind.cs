/*
 * Lists the kinds of install path validation failure, with None as the zero member.
 */
namespace SoltaLor.Services;

public enum InstallPathValidationFailureKind
{
    None,
    Invalid,
    TooLong,
    Protected,
    Unsafe,
    NotWritable
}
