/*
 * Holds one transcript record together with two child lists, its video segments and its page
 * lines, all persisted through named fields. Index acts as the primary key. CopyTo copies the base
 * fields and then either shares the child items or clones them. Date and DateText present one
 * value, with change notifications raised for both whenever Date changes.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Transcripts;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo;

namespace OblaRo.Models
{
	public class SanctionTranscript : Record<SanctionTranscript>
	{
		private int _index;
		private string _mediaGroup;
		private string _firstName;
		private string _lastName;
		private DateTime _date;
		private int _startPage;
		private int _endPage;
		private int _linesPerPage;
		private bool _complete;

		public SanctionTranscript(IDataContext dataContext)
			: base(dataContext) { }

		/// <summary>
		/// Both lists are created once per instance and never replaced; copying and loading only
		/// change their contents.
		/// </summary>
		public ObservableList<SanctionTranscriptMpeg> Mpegs { get; } = new ObservableList<SanctionTranscriptMpeg>();
		public ObservableList<SanctionTranscriptPageLine> PageLines { get; } = new ObservableList<SanctionTranscriptPageLine>();

		public override void CopyTo(SanctionTranscript destination, bool doNotCopyPrimaryKey = true, bool deepCopy = false)
		{
			// Base fields are copied first; the child lists are then overwritten on the
			// destination whatever their prior contents.
			base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
			// Without deepCopy the destination receives the same item objects, so edits to an item
			// show in both transcripts; with it each item is cloned.
			destination.Mpegs.SetItems(deepCopy ? Mpegs.SelectClonesToReadOnly(true) : Mpegs.ReadOnly);
			destination.PageLines.SetItems(deepCopy ? PageLines.SelectClonesToReadOnly(true) : PageLines.ReadOnly);
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<SanctionTranscript>()
				.Add("Index", r => r.Index, (r, v) => { r.Index = v; }, DataKeyField.IsPrimaryKey)
				.Add("MediaGroup", r => r.MediaGroup, (r, v) => { r.MediaGroup = v; })
				.Add("FirstName", r => r.FirstName, (r, v) => { r.FirstName = v; })
				.Add("LastName", r => r.LastName, (r, v) => { r.LastName = v; })
				.Add("Date", r => r.Date, (r, v) => { r.Date = v; })
				.Add("StartPage", r => r.StartPage, (r, v) => { r.StartPage = v; })
				.Add("EndPage", r => r.EndPage, (r, v) => { r.EndPage = v; })
				.Add("LinesPerPage", r => r.LinesPerPage, (r, v) => { r.LinesPerPage = v; })
				.Add("Complete", r => r.Complete, (r, v) => { r.Complete = v; })
				.AddListField("Mpegs", r => r.Mpegs)
				.AddListField("PageLines", r => r.PageLines);
		}

		/// <summary>
		/// The new segment shares this record's data context but is not added to Mpegs; the caller
		/// must add it.
		/// </summary>
		public SanctionTranscriptMpeg CreateMpeg() => new SanctionTranscriptMpeg(DataContext);

		public int Index
		{
			get => _index;
			set => Notifier.SetProperty(ref _index, value);
		}

		public string MediaGroup
		{
			get => _mediaGroup;
			set => Notifier.SetProperty(ref _mediaGroup, value);
		}

		public string FirstName
		{
			get => _firstName;
			set => Notifier.SetProperty(ref _firstName, value);
		}

		public string LastName
		{
			get => _lastName;
			set => Notifier.SetProperty(ref _lastName, value);
		}

		public string DateText
		{
			get { return Date.ToTranscriptDateString(); }
			set
			{
				// Text that does not parse is ignored, leaving Date and its notifications
				// untouched.
				if (Transcripts.TranscriptToolkit.TryParseTranscriptDate(value, out DateTime d))
					Date = d;
			}
		}
		public DateTime Date
		{
			get => _date;
			set
			{
				// Both names are raised only when the value actually changed, so bindings on
				// DateText also refresh.
				if (!Notifier.SetProperty(ref _date, value, out _))
					return;
				OnPropertyChanged(nameof(DateText));
				OnPropertyChanged(nameof(Date));
			}
		}

		public int StartPage
		{
			get => _startPage;
			set => Notifier.SetProperty(ref _startPage, value);
		}

		public int EndPage
		{
			get => _endPage;
			set => Notifier.SetProperty(ref _endPage, value);
		}

		public int LinesPerPage
		{
			get => _linesPerPage;
			set => Notifier.SetProperty(ref _linesPerPage, value);
		}

		public bool Complete
		{
			get => _complete;
			set => Notifier.SetProperty(ref _complete, value);
		}

		/// <summary>
		/// Reads and writes pass through Index, so setting the key raises only Index's change
		/// notification.
		/// </summary>
		public override int PrimaryKey
		{
			get => Index;
			set => Index = value;
		}
	}
}
