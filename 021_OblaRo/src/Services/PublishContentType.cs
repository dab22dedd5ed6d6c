/*
 * Lists the kinds of content that can be published, with None first.
 */
namespace OblaRo.Services;

public enum PublishContentType
{
    None,
    MediaBarRecord,
    NativeFile,
    ViewerContent,
    ViewerContentAsLink,
    ViewerPaneContent,
    TranscriptSelectionAsVideo,
}
