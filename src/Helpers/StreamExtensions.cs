namespace OBSAVIK.Helpers;

/// <summary>
/// Stream helpers used between reads of an uploaded file.
/// </summary>
public static class StreamExtensions
{
    /// <summary>
    /// Rewinds a seekable stream to its start; a stream that cannot seek is left as it is.
    /// </summary>
    public static void SeekToBeginning(this Stream stream)
    {
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }
    }
}
