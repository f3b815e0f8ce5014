namespace TalvoLix.LevelGenerator
{
    /// <summary>
    /// New is the zero value, so an unset preview kind reads as New.
    /// </summary>
    public enum PreviewKind
    {
        New,
        Excluded,
        Existing,
        Structural
    }
}
