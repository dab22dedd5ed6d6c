/*
 * Stores one video segment belonging to a transcript: its media group, identifier, file path,
 * duration and offset, each raised through change notification. FillSerializableFields maps every
 * property to a named field for persistence, and Index serves as the primary key.
 */
using System;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo;

namespace OblaRo.Models
{
	public class SanctionTranscriptMpeg : Record<SanctionTranscriptMpeg>
	{
		private int _index;
		private string _mediaGroup;
		private string _id;
		private string _fullPath;
		private float _duration;
		private float _offset;

		public SanctionTranscriptMpeg(IDataContext dataContext)
			: base(dataContext) { }

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<SanctionTranscriptMpeg>()
				.Add("Index", r => r.Index, (r, v) => { r.Index = v; }, DataKeyField.IsPrimaryKey)
				.Add("MediaGroup", r => r.MediaGroup, (r, v) => { r.MediaGroup = v; })
				.Add("ID", r => r.ID, (r, v) => { r.ID = v; })
				.Add("FullPath", r => r.FullPath, (r, v) => { r.FullPath = v; })
				.Add("Duration", r => r.Duration, (r, v) => { r.Duration = v; })
				.Add("Offset", r => r.Offset, (r, v) => { r.Offset = v; });
		}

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

		public string ID
		{
			get => _id;
			set => Notifier.SetProperty(ref _id, value);
		}

		public string FullPath
		{
			get => _fullPath;
			set => Notifier.SetProperty(ref _fullPath, value);
		}

		public float Duration
		{
			get => _duration;
			set => Notifier.SetProperty(ref _duration, value);
		}

		public float Offset
		{
			get => _offset;
			set => Notifier.SetProperty(ref _offset, value);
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
