namespace OblaRo.Models
{
	using System;
	using Data;
	using Settings;

	/// <summary>
	/// Lowest level, or (4) media record
	/// </summary>
	/// <typeparam name="TSelf">Type of this record</typeparam>
	/// <typeparam name="TAttr">Type of caption attribute handled by this record</typeparam>
	/// <typeparam name="TParent">Type of the parent record</typeparam>
	public abstract class L4Media<TSelf, TAttr, TParent> :
		ChildMediaRecord<TSelf, TAttr, TParent, INoMedia>, IL4Media<TSelf, TParent>
		where TSelf : L4Media<TSelf, TAttr, TParent>
		where TAttr : MediaAttributes<TAttr>, new()
		where TParent : class, IL3Media, IParentRecord<TParent, TSelf>
	{
		#region Fields

		int _page;
		int _line;
		TimeSpan _startTime;
		int _l3Id;

		#endregion

		#region Initialization

		/// <summary>
		/// Creates an instance of a derived class
		/// </summary>
		/// <param name="mediaType">Media type</param>
		/// <param name="dataContext">Data context</param>
		protected L4Media(Media.MediaType mediaType, IDataContext dataContext) :
			base(mediaType, dataContext)
		{
		}

		#endregion

		#region MediaRecord Overrides

		/// <summary>
		/// Gets possible label using the provided settings
		/// </summary>
		/// <param name="labelSettings">Media tree settings, where only 'L4LabelFields'
		/// is needed</param>
		/// <returns>
		/// Label build from format and target data model fields
		/// </returns>
		public override string GetLabel(IMediaLabelSettings labelSettings = null)
		{
			// A null argument falls back to a fresh MediaTreeSettings, and only its L4LabelFields
			// is read.
			labelSettings = labelSettings ?? new MediaTreeSettings();
			return MediaRecord.GetLabel(this, labelSettings.L4LabelFields);
		}

		/// <summary>
		/// Sets the default name (internal only, not keyed to a column) of the record
		/// based on its attributes
		/// </summary>
		/// <returns>True if the default form of the record name was changed, false if not</returns>
		public override bool SetDefaultName()
		{
			string defName = $"{Page}:{Line}";
			// Returns false without touching Name when it already matches, so repeat calls leave
			// Name untouched.
			if (Name == defName) return false;
			Name = defName;
			return true;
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
			return Flags.HasFlag((L4Flags)flag);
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
			fields.ForType<L4Media<TSelf, TAttr, TParent>>()
				.Add(nameof(L3Id),
					r => r.L3Id, (r, v) => r.L3Id = v, DataKeyField.Foreign)

				.Add(nameof(Start),
					r => r.Start, (r, v) => r.Start = v)

				.Add("PGLN",
					r => r.PgLn, (r, v) => r.PgLn = v);
		}

		/// <summary>
		/// Indicates whether this media record can have a parent with the given record type
		/// </summary>
		/// <param name="parent">Prospective parent to check</param>
		/// <returns>True if the target parent is compatible, false if not</returns>
		public override bool CanHaveParent(IRecord parent)
		{
			// This is a pure type test, so a null parent returns false.
			return parent is TParent;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the parent media record
		/// </summary>
		IL3Media IL4Media.Parent
		{
			get => (IL3Media)Parent;
			// Throws InvalidCastException when the value is not TParent, while null passes
			// through.
			set => Parent = (TParent)value;
		}

		/// <summary>
		/// Primary key value of our parent record (L3 media)
		/// </summary>
		/// <remarks>
		/// Protected rather than public so derived media types can limit their property
		/// visibility, see L4Case for details. Use the alias <see cref="L3Id" /> when
		/// working with L4 media records.
		/// </remarks>
		public override int ParentPrimaryKey
		{
			get => L3Id;
			set => L3Id = value;
		}

		/// <summary>
		/// Primary key value of our parent record (L3 media)
		/// </summary>
		public int L3Id
		{
			get => _l3Id;
			set
			{
				if (Notifier.SetProperty(ref _l3Id, value, nameof(L3Id)))
				{
					SetDirty();
					OnPropertyChanged(nameof(L3Id));
				}
			}
		}

		/// <summary>
		/// Media start or first official appearance time offset in seconds
		/// </summary>
		/// <remarks>
		/// Note that similar but different from the IN/OUT cue points within
		/// media streams as media in a deck processing session may be extracted or
		/// "remixed" for the final deck (and thus not immediately next to each other on the
		/// stream timeline). Start/first appearance is similar to a file name.
		/// </remarks>
		public double Start
		{
			get => StartTime.TotalSeconds;
			// Start is the persisted form, in seconds, e.g. 90.5 gives 1 min 30.5 s. NaN or an
			// out-of-range value throws from TimeSpan.
			set => StartTime = TimeSpan.FromSeconds(value);
		}

		/// <summary>
		/// Media start or first official appearance time offset as unit of time interval
		/// </summary>
		/// <remarks>
		/// Note that similar but different from the IN/OUT cue points within
		/// media streams as media in a deck processing session may be extracted or
		/// "remixed" for the final deck (and thus not immediately next to each other on the
		/// stream timeline). Start/first appearance is similar to a file name.
		/// </remarks>
		public TimeSpan StartTime
		{
			get => _startTime;
			set
			{
				if (Notifier.SetProperty(ref _startTime, value, nameof(StartTime)))
				{
					SetDirty();
					OnPropertyChanged(nameof(Start));
					OnPropertyChanged(nameof(StartTime));
				}
			}
		}

		/// <summary>
		/// Media page/line number as a single value
		/// </summary>
		/// <remarks>
		/// When displayed as a string format is:  [0]nnnnn
		/// </remarks>
		public int PgLn
		{
			get => PageLine.PgLn;
			// Zero maps to PageLine.Empty instead of being decoded.
			set => PageLine = value == 0
				? PageLine.Empty
				: new PageLine(value);
		}

		/// <summary>
		/// Media page/line number as a value object
		/// </summary>
		public PageLine PageLine
		{
			get => Page != 0 && Line != 0
				? new PageLine(Page, Line)
				: PageLine.Empty;
			set
			{
				// Page and Line are set one after the other, and each runs SetDefaultName. Name
				// therefore briefly holds the new page with the old line before settling.
				using (BeginNotifySuspensionScope(false))
				{
					Page = value.Page;
					Line = value.Line;
				}
			}
		}

		/// <summary>
		/// Media page
		/// </summary>
		public int Page
		{
			get => _page;
			set
			{
				if (Notifier.SetProperty(ref _page, value, nameof(Page)))
				{
					// Name is refreshed first, so it already matches when Page listeners run.
					SetDefaultName();
					SetDirty();
					// PgLn and PageLine are computed from Page and Line, so they are raised with
					// it.
					OnPropertyChanged(nameof(PgLn));
					OnPropertyChanged(nameof(PageLine));
					OnPropertyChanged(nameof(Page));
				}
			}
		}

		/// <summary>
		/// Media line
		/// </summary>
		public int Line
		{
			get => _line;
			set
			{
				if (Notifier.SetProperty(ref _line, value, nameof(Line)))
				{
					SetDefaultName();
					SetDirty();
					OnPropertyChanged(nameof(PgLn));
					OnPropertyChanged(nameof(PageLine));
					OnPropertyChanged(nameof(Line));
				}
			}
		}

		/// <summary>
		/// Media status flags
		/// </summary>
		public L4Flags Flags
		{
			// L4Flags is stored as int in the base Flags. HasMediaFlag casts its uint argument
			// unchecked, and a flag of 0 always tests true.
			get => (L4Flags)base.Flags;
			set => base.Flags = (int)value;
		}

		#endregion
	}
}
