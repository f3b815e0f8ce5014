namespace TalvoLix;

/// <summary>
/// Frame member keys read "KIND:typeId:place…", e.g. "CL:12:0:0:5:6".
/// </summary>
static class FrameKeys
{
    /// <summary>
    /// The key without its type segment names only the kind and place, so a member placed with
    /// another type is found again: "CL:12:0:0:5:6" gives "CL:0:0:5:6".
    /// </summary>
    public static string WithoutType(string key)
    {
        var parts = key.Split(new[] { ':' }, 3);
        return parts.Length < 3 ? key : parts[0] + ":" + parts[2];
    }
}
