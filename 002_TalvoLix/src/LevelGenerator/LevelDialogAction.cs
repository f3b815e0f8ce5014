/*
 * Declares two dialog actions, none or create; None is the default value.
 */
namespace TalvoLix.LevelGenerator
{
    public enum LevelDialogAction
    {
        None,
        Create
    }
}
