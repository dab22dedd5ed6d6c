namespace OblaRo.IO;

///<summary>
///   Defines a file type.
///</summary>
public interface IFileFilter
{
   /// <summary>
   ///   Whether there's a default extension when saving
   /// </summary>
   bool HasDefaultExtension { get; }

   /// <summary>
   ///   Default extension to associate with the file when saved.
   /// </summary>
   /// <value>
   ///   Always has a dot (.) as a prefix. For example ".txt".
   /// </value>
   string DefaultExtension { get; }
}
