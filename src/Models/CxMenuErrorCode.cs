/*
 * Defines numbered result codes where zero means Success and each nonzero value names one failure
 * kind.
 */
namespace CxMenuCli.Models
{
    public enum CxMenuErrorCode
    {
        Success = 0,
        IdEmpty = 1,
        IdInvalidFormat = 2,
        UnknownScene = 3,
        UnsupportedType = 4,
        PermissionDenied = 5,
        FileNotFound = 6,
        NoRegistryLocation = 7,
        Exception = 8,
    }
}
