using MelveVo.Plugin.Misc.CDNConnector.Infrastructure;

namespace MelveVo.Plugin.Misc.CDNConnector.Extensions;

/// <summary>
/// Provides extension methods for the <see cref="MemoryStream"/> class.
/// </summary>
public static class MemoryStreamExtensions
{
    /// <summary>
    /// Clear the <see cref="MemoryStream"/> content by resetting the length to zero.
    /// </summary>
    /// <param name="source"></param>
    public static void Clear(this MemoryStream source)
    {
        if (!source.CanWrite)
        {
            return;
        }

        source.SetLength(0);
    }
}
