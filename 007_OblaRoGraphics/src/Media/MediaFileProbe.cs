/*
 * Reports whether a media file can still be opened for reading, without changing it. Probe opens a
 * stream and disposes it at once; a missing file, a missing directory or denied access maps to
 * Gone, and any other exception maps to Unknown.
 */
using System;
using System.IO;

namespace OblaRo.Graphics.Media;

/// <summary>
/// 幻灯片媒体文件可用性探测器。真实I/O实现——探测媒体文件能否被打开读取。
/// 探测语义：能打开读则Available；被移走（FileNotFound/DirectoryNotFound）或不可访问
/// （Unauthorized）则Gone；其他I/O异常保守判Unknown。
/// </summary>
public static class MediaFileProbe
{
    /// <summary>
    /// 探测媒体文件可用性：尝试以FileAccess.Read/FileShare.ReadWrite|Delete/buffer=1/
    /// Options.None打开preparedPath。
    /// 打开成功→Available；被移走或不可访问→Gone；其他异常→Unknown。
    /// 只读不改动文件。
    /// </summary>
    public static MediaAvailability Probe(string preparedPath)
    {
        try
        {
            // Sharing ReadWrite and Delete avoids conflicts with other handles that write or
            // delete the file; a buffer size of 1 disables buffering, since nothing is read.
            using var _ = new FileStream(
                preparedPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                1,
                FileOptions.None);
            return MediaAvailability.Available;
        }
        catch (FileNotFoundException)
        {
            return MediaAvailability.Gone;
        }
        catch (DirectoryNotFoundException)
        {
            return MediaAvailability.Gone;
        }
        catch (UnauthorizedAccessException)
        {
            return MediaAvailability.Gone;
        }
        catch (Exception)
        {
            // A null or empty path throws an argument exception, which ends up here as Unknown.
            return MediaAvailability.Unknown;
        }
    }
}
