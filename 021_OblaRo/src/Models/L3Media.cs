namespace OblaRo.Models
{
	using Data;
	using Settings;

	/// <summary>
	/// Base class for level 3 media records
	/// </summary>
	/// <typeparam name="TSelf">Type of this record</typeparam>
	/// <typeparam name="TAttr">Type of caption attribute handled by this record</typeparam>
	/// <typeparam name="TParent">Type of the parent record</typeparam>
	/// <typeparam name="TChild">Type of the child record</typeparam>
	public abstract class L3Media<TSelf, TAttr, TParent, TChild> :
		ChildMediaRecord<TSelf, TAttr, TParent, TChild>, IL3Media<TSelf, TParent, TChild>
		where TSelf : L3Media<TSelf, TAttr, TParent, TChild>
		where TAttr : MediaAttributes<TAttr>, new()
		where TParent : class, IL2Media, IParentRecord<TParent, TSelf>
		where TChild : class, IL4Media
	{
		#region Fields

		int _l2Id;

		#endregion

		#region Initialization

		/// <summary>
		/// Creates an instance of a derived class
		/// </summary>
		/// <param name="mediaType">Media type</param>
		/// <param name="dataContext">Data context</param>
		protected L3Media(Media.MediaType mediaType, IDataContext dataContext) :
			base(mediaType, dataContext)
		{
		}

		#endregion

		#region MediaRecord Overrides

		/// <summary>
		/// Gets possible label using the provided settings
		/// </summary>
		/// <param name="labelSettings">Media tree settings, where only 'L3LabelFields'
		/// is needed</param>
		/// <returns>
		/// Label build from format and target data model fields
		/// </returns>
		public override string GetLabel(IMediaLabelSettings labelSettings = null)
		{
			// A null argument falls back to a fresh MediaTreeSettings, and only its L3LabelFields
			// is read.
			labelSettings = labelSettings ?? new MediaTreeSettings();
			return MediaRecord.GetLabel(this, labelSettings.L3LabelFields);
		}

		/// <summary>
		/// Get whether a media flag is set
		/// </summary>
		/// <param name="flag">Flag/term value</param>
		/// <returns>True if set, false otherwise</returns>
		/// <example>A color table might have a flag value for "Man", where the presence of
		/// this flag in a media stream (deck) may indicate the media is an image of a man,
		/// which might be applied by a user or artificial intelligence system (image
		/// recognition).</example>
		public bool HasMediaFlag(uint flag)
		{
			// The uint is cast unchecked to L3Flags. A flag of 0 always returns true, since
			// HasFlag with no bits set is true.
			return Flags.HasFlag((L3Flags)flag);
		}

		/// <summary>
		/// Provides field descriptions for all serializable fields
		/// </summary>
		/// <param name="fields">Dataset fields builder</param>
		protected override void FillSerializableFields(IDataFields fields)
		{
			// Always call the base method
			base.FillSerializableFields(fields);

			// Add local fields
			fields.ForType<L3Media<TSelf, TAttr, TParent, TChild>>()
				.Add(nameof(L2Id),
					r => r.L2Id, (r, v) => r.L2Id = v, DataKeyField.Foreign);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the parent media record
		/// </summary>
		IL2Media IL3Media.Parent
		{
			get => (IL2Media)Parent;
			// Throws InvalidCastException when the value is not TParent, while null passes
			// through.
			set => Parent = (TParent)value;
		}

		/// <summary>
		/// Primary key value of our parent record (L2 media)
		/// </summary>
		/// <remarks>
		/// Protected rather than public so derived media types can limit their property
		/// visibility, see L3Case for details. Use the alias <see cref="L2Id"/> when
		/// working with L3 media records.
		/// </remarks>
		public override int ParentPrimaryKey
		{
			// ParentPrimaryKey and L2Id share one field, so shared code and level 3 code see the
			// same key and raise the same notification.
			get => L2Id;
			set => L2Id = value;
		}

		/// <summary>
		/// Primary key value of our parent record (L2 media)
		/// </summary>
		public int L2Id
		{
			get => _l2Id;
			set
			{
				// The setter marks dirty and notifies only on a real change, so setting the same
				// id does nothing.
				if (Notifier.SetProperty(ref _l2Id, value, nameof(L2Id)))
				{
					SetDirty();
					OnPropertyChanged(nameof(L2Id));
				}
			}
		}

		/// <summary>
		/// Contains media status flags
		/// </summary>
		public L3Flags Flags
		{
			// L3Flags is stored as int in the base. Values outside the named members of the enum
			// pass through unchanged.
			get => (L3Flags)base.Flags;
			set => base.Flags = (int)value;
		}

		#endregion
	}
}
