/*
 * Internal enumeration of three dialog outcomes: cancel, apply or delete all; Cancel is the
 * default value.
 */
namespace TalvoLix.GridGenerator
{
    internal enum GridDialogResult
    {
        Cancel,
        Apply,
        DeleteAll
    }
}
