/*
 * Outcomes of comparing a listed entry with a local file.
 */
namespace MiscLib.Update
{
    public enum UpdateCheckResult
    {
        VersionEqual,
        EntryVersionHigher,
        EntryVersionLower,
        MissingVersionInfo,
        ReadError
    }
}
