/*
 * Kinds of filesystem item, from host and volume down to folder and file.
 */
namespace OblaRo.IO;

public enum FilesystemItemType
{
    Unknown,

    Host,

    Volume,

    Folder,

    File,

    Other
}
