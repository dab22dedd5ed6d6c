namespace OblaRo.Models
{
	using System;
	using Data;
	using Settings;

	/// <summary>
	/// Base class for level 2 media records
	/// </summary>
	/// <typeparam name="TSelf">Type of this record</typeparam>
	/// <typeparam name="TAttr">Type of caption attribute handled by this record</typeparam>
	/// <typeparam name="TParent">Type of the parent record</typeparam>
	/// <typeparam name="TChild">Type of the col (level) record</typeparam>
	public abstract class L2Media<TSelf, TAttr, TParent, TChild> :
		ChildMediaRecord<TSelf, TAttr, TParent, TChild>, IL2Media<TSelf, TParent, TChild>
		where TSelf : L2Media<TSelf, TAttr, TParent, TChild>
		where TAttr : MediaAttributes<TAttr>, new()
		where TParent : class, IL1Media<TParent, TSelf>
		where TChild : class, IL3Media
	{
		#region Fields

		TimeSpan _waitTime;
		string _batesNumber;
		int _l1Id;
		DateTime? _admittedOn;

		#endregion

		#region Initialization

		/// <summary>
		/// Creates an instance of a derived class
		/// </summary>
		/// <param name="mediaType">Media type</param>
		/// <param name="dataContext">Data context</param>
		protected L2Media(Media.MediaType mediaType, IDataContext dataContext)
			: base(mediaType, dataContext)
		{
			// This goes through WaitSeconds and WaitTime, so the virtual CoerceWaitTime runs
			// before any derived constructor body. Overrides must not depend on derived fields.
			// The default of 8 becomes 8000 ms.
			WaitSeconds = 8;
		}

		#endregion

		#region MediaRecord Overrides

		/// <summary>
		/// Gets possible label using the provided settings
		/// </summary>
		/// <param name="labelSettings">Media tree settings, where only 'L2LabelFields'
		/// is needed</param>
		/// <returns>
		/// Label build from format and target data model fields
		/// </returns>
		public override string GetLabel(IMediaLabelSettings labelSettings = null)
		{
			// A null argument falls back to a fresh MediaTreeSettings, and only its L2LabelFields
			// is read.
			labelSettings = labelSettings ?? new MediaTreeSettings();
			return MediaRecord.GetLabel(this, labelSettings.L2LabelFields);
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
			// The uint is cast unchecked to L2Flags. A flag of 0 always returns true, because
			// HasFlag with no bits set is true.
			return Flags.HasFlag((L2Flags)flag);
		}

		/// <summary>
		/// Time the media was admitted into evidence, equivalent to <see cref="AdmittedOn"/>
		/// </summary>
		/// <returns></returns>
		protected override DateTime? GetAdmittedOn()
		{
			// AdmittedOn reads through this virtual, but its setter writes the field directly. An
			// override therefore changes what is read, not what is stored.
			return _admittedOn;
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
			fields.ForType<L2Media<TSelf, TAttr, TParent, TChild>>()
				.Add(nameof(L1Id),
					r => r.L1Id, (r, v) => r.L1Id = v, DataKeyField.Foreign)

				.Add(nameof(RelativePath),
					r => r.RelativePath, (r, v) => r.RelativePath = v)

				.Add(nameof(WaitSeconds),
					r => r.WaitSeconds, (r, v) => r.WaitSeconds = v)

				.Add(nameof(BatesNumber),
					r => r.BatesNumber, (r, v) => r.BatesNumber = v)

				.Add(nameof(AdmittedOn),
					r => r.AdmittedOn, (r, v) => r.AdmittedOn = v);
		}

		/// <summary>
		/// Called when <see cref="MediaRecord.SourceType"/> is changed
		/// </summary>
		protected override void OnAttachmentTypeChanged()
		{
			base.OnAttachmentTypeChanged();

			// If we're now an audio or video type set the wait time to zero
			if (SourceType.IsAudiovisualType())
			{
				// Only audiovisual types are zeroed. Switching back to a still type keeps 0 rather
				// than restoring the default of 8.
				WaitSeconds = 0;
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the parent media record
		/// </summary>
		IL1Media IL2Media.Parent
		{
			get => (IL1Media)Parent;
			// A value that is not TParent throws InvalidCastException, while null passes through.
			set => Parent = (TParent)value;
		}

		/// <summary>
		/// Primary key value of our parent record (L1 media)
		/// </summary>
		/// <remarks>
		/// Protected rather than public so derived media types can limit their property
		/// visibility, see L2Case for details. Use the alias <see cref="L1Id"/> when
		/// working with L2 media records.
		/// </remarks>
		public override int ParentPrimaryKey
		{
			get => L1Id;
			set => L1Id = value;
		}

		/// <summary>
		/// Primary key value of our parent record (L1 media)
		/// </summary>
		public int L1Id
		{
			get => _l1Id;
			set
			{
				if (Notifier.SetProperty(ref _l1Id, value, nameof(L1Id)))
				{
					SetDirty();
					OnPropertyChanged(nameof(L1Id));
				}
			}
		}

		/// <summary>
		/// Number of seconds to wait while displaying still image media (images,
		/// charts/graphics, maps, documents, text files, etc.) when playing a deck
		/// </summary>
		/// <remarks>
		/// Not used or valid for audiovisual media types
		/// </remarks>
		public double WaitSeconds
		{
			get => WaitTime.TotalSeconds;
			// Seconds are scaled to milliseconds, e.g. 2.5 becomes 2500 ms. NaN or a value beyond
			// the range of TimeSpan throws before coercion runs.
			set => WaitTime = TimeSpan.FromMilliseconds(value * TimeSpan.MillisecondsPerSecond);
		}

		/// <summary>
		/// Coerces a wait time value to specific range, defaults to no coercion
		/// </summary>
		/// <param name="value">Unconstrained wait time value</param>
		/// <returns>Coerced wait time value</returns>
		protected virtual TimeSpan CoerceWaitTime(TimeSpan value)
		{
			// Override this to clamp. The WaitTime setter compares and stores the coerced value,
			// not the raw one.
			return value;
		}

		/// <summary>
		/// Number of seconds to wait while displaying still image media (images,
		/// charts/graphics, maps, documents, text files, etc.) when playing a deck
		/// </summary>
		/// <remarks>
		/// Not used or valid for audiovisual media types
		/// </remarks>
		public TimeSpan WaitTime
		{
			get => _waitTime;
			set
			{
				// First coerce the value to fit within our current constraints
				value = CoerceWaitTime(value);

				// Then set the actual value
				if (Notifier.SetProperty(ref _waitTime, value, nameof(WaitTime)))
				{
					SetDirty();
					// WaitSeconds is derived from WaitTime, so both are raised.
					OnPropertyChanged(nameof(WaitSeconds));
					OnPropertyChanged(nameof(WaitTime));
				}
			}
		}

		/// <summary>
		/// Physical source reference number (Bates Number)
		/// </summary>
		public string BatesNumber
		{
			get => _batesNumber;
			set
			{
				// Trim whitespace when setting value
				value = value?.Trim();
				// Trimming happens before the compare, so " A1 " and "A1" count as unchanged.
				// Whitespace-only becomes empty, and null stays null.
				if (Notifier.SetProperty(ref _batesNumber, value, nameof(BatesNumber)))
				{
					SetDirty();
					OnPropertyChanged(nameof(BatesNumber));
				}
			}
		}

		/// <summary>
		/// Time the media was admitted into evidence
		/// </summary>
		/// <remarks>
		/// If the value is not null, that indicates the media has been admitted. Null
		/// indicates the media was never admitted into evidence, or the evidence
		/// submission has not occurred.
		/// </remarks>
		public DateTime? AdmittedOn
		{
			get => GetAdmittedOn();
			set
			{
				if (Notifier.SetProperty(ref _admittedOn, value, nameof(AdmittedOn)))
				{
					SetDirty();
					OnPropertyChanged(nameof(IsAdmitted));
					OnPropertyChanged(nameof(AdmittedOn));
				}
			}
		}

		/// <summary>
		/// Contains media status flags
		/// </summary>
		public L2Flags Flags
		{
			get => (L2Flags)base.Flags;
			set => base.Flags = (int)value;
		}

		#endregion
	}
}
