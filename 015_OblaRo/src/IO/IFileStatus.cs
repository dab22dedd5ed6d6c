namespace OblaRo.IO;

/// <summary>
/// States whether a file has one or more errors.
/// </summary>
/// <seealso cref="ITextFileStatus"/>
public interface IFileStatus
{
   /// <summary>
   /// Generic summary of the file status's type.
   /// </summary>
   /// <remarks>
   /// Some statuses that differ only by some parameterizd value like a path or line number may have
   /// the same summary.
   /// </remarks>
   string Summary { get; }

   /// <summary>
   /// Status message.
   /// </summary>
   /// <remarks>
   /// A message detailing the status such as a path or index.
   /// May be passed to something like <see cref="string.Format(string, object[])"/> to construct
   /// a helpful message.
   /// </remarks>
   string Message { get; }

   /// <summary>
   /// File name.
   /// </summary>
   string Filename { get; }

   /// <summary>
   /// File path.
   /// </summary>
   string Path { get; }
}

/// <summary>
/// File status with properties for working with text files.
/// </summary>
/// <seealso cref="IFileStatus"/>
public interface ITextFileStatus : IFileStatus
{
   /// <summary>
   /// Index in the file at which an error occurred.
   /// </summary>
   int? LineNumber { get; }
}
