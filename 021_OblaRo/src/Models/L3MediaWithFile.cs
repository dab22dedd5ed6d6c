namespace OblaRo.Models
{
	using System;
	using IO;

	/// <summary>
	/// Level 3 media that may have a file attachment
	/// </summary>
	/// <typeparam name="TSelf">Type of this record</typeparam>
    /// <typeparam name="TAttr">Type of caption attribute handled by this record</typeparam>
    /// <typeparam name="TParent">Type of the parent record</typeparam>
    /// <typeparam name="TChild">Type of the col (level) record</typeparam>
    public abstract class L3MediaWithFile<TSelf, TAttr, TParent, TChild> :
		L3Media<TSelf, TAttr, TParent, TChild>, IMediaRecordWithFile
		where TSelf : L3MediaWithFile<TSelf, TAttr, TParent, TChild>
		where TAttr : MediaAttributes<TAttr>, new()
		where TParent : class, IL2Media, IParentRecord<TParent, TSelf>, IRecordWithFile
		where TChild : class, IL4Media
	{
		/// <summary>
		/// Create a new instance of a derived class
		/// </summary>
		/// <param name="mediaType">Media type</param>
		/// <param name="dataContext">Data context</param>
		protected L3MediaWithFile(Media.MediaType mediaType, Data.IDataContext dataContext)
			: base(mediaType, dataContext)
		{
		}

		/// <summary>
		/// Attempt to find any one existing media path that this media could reference
		/// </summary>
		/// <param name="absolutePath">Absolute path of the current media file,
		/// if this method returns true</param>
		public virtual bool TryFindExistingMediaPath(out string absolutePath)
		{
			// Path forwarding matches the level 2 file base, but MediaSourceRecord is not
			// overridden here. FileExists follows any override of GetAbsoluteFilePath and checks
			// the disk on every read.
			return MediaRecord.TryFindExistingMediaPath(this, out absolutePath);
		}

		/// <summary>
		/// Gets the absolute path of the media attachment's folder
		/// </summary>
		/// <returns></returns>
		public virtual string GetAbsoluteFolderPath()
		{
			// Absolute paths are resolved by the data context. Relative ones are resolved by
			// MediaRecord with only this record as input.
			return DataContext.GetAbsoluteFolderPath(this);
		}

		/// <summary>
		/// Gets the absolute path of the media attachment file
		/// </summary>
		/// <returns></returns>
		public virtual string GetAbsoluteFilePath()
		{
			return DataContext.GetAbsoluteFilePath(this);
		}

		/// <summary>
		/// Gets the relative path of the media attachment's folder
		/// </summary>
		/// <returns></returns>
		public virtual string GetRelativeFolderPath()
		{
			// OwnsFile defaults to true. Derived types whose file lives in a shared location are
			// expected to override it.
			return MediaRecord.GetRelativeFolderPath(this);
		}

		/// <summary>
		/// Gets the relative path of the media attachment file
		/// </summary>
		/// <returns></returns>
		public virtual string GetRelativeFilePath()
		{
			return MediaRecord.GetRelativeFilePath(this);
		}

		/// <summary>
		/// Get whether the file attachment exists on disk
		/// </summary>
		public bool FileExists => DataContext.FileManager.IsFile(GetAbsoluteFilePath());

		/// <summary>
		/// Get whether this record owns its file, meaning it's stored in a location that's
		/// physically tied to this record (e.g. in a media case folder with other media
		/// records that use it), as opposed to a location that is currently shared among
		/// other records (e.g. a media file on disk that is not associated with any
		/// record)
		/// </summary>
		public virtual bool OwnsFile => true;
	}
}
