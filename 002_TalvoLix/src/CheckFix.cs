/*
 * Named fix options from None through AddFoundation, with None as the default zero value.
 */
namespace TalvoLix
{
    internal enum CheckFix
    {
        None,
        SnapColumn,
        ResetColumnOffsets,
        DeleteDuplicate,
        AddFoundation
    }
}
