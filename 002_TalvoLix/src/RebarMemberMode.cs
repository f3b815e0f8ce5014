/*
 * Internal choice between simple and continuous member modes; Simple is the default value.
 */
namespace TalvoLix
{
    internal enum RebarMemberMode
    {
        Simple,
        Continuous
    }
}
