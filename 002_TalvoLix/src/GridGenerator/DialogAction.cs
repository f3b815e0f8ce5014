/*
 * Declares three dialog actions: none, pick a point, or create; None is the default value.
 */
namespace TalvoLix.GridGenerator
{
    public enum DialogAction
    {
        None,
        PickPoint,
        Create
    }
}
