namespace OblaRo.Models
{
	using System;
	using System.Text.RegularExpressions;
	using Drawing;
	using Humanizer;
	using Data;
	using IO;
	using Media;

	/// <summary>
	/// A label that can exist within the footer of a page. May use <see cref="LabelContent"/>
	/// tokens where an item is encased within '&lt;&gt;'
	/// </summary>
	public class LabelField : SerializableObject<LabelField>
	{
		private string _value;
		private LabelPosition _position;
		private bool _isEnabled = true;

		/// <summary>
		/// Styling options for this label
		/// </summary>
		public TextStyle TextStyle { get; }

		/// <summary>
		/// Only runs of letters count as tokens, so "&lt;Page Number&gt;" or "&lt;L2&gt;" stay as
		/// literal text.
		/// </summary>
		private static readonly Regex Token = new Regex("<[a-zA-Z]+>");

		/// <summary>
		/// Creates a new instance of the <see cref="LabelField"/> class
		/// </summary>
		public LabelField() : this(LabelContent.Empty)
		{
			
		}

		/// <summary>
		/// Creates a new instance of the <see cref="LabelField"/> class 
		/// </summary>
		/// <param name="content">Value ot initialize with ('&lt;&gt;' is automatically inserted)</param>
		public LabelField(LabelContent content) : base()
		{
			// LabelContent.Empty encloses to an empty string, so a default label has no value and
			// HasValue is false.
			Value = content.EncloseInBrackets();
			TextStyle = CreateDefaultTextStyle(LabelPosition.TopLeft);
		}

		#region Overrides

		/// <summary>
		/// Tests for equivalence with another object
		/// </summary>
		/// <param name="other">Other object to test against</param>
		/// <param name="tolerance">Equivalence tolerance</param>
		/// <returns>True if this object is considered equivalent to the target
		/// one</returns>
		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			// Null test
			if (!(other is LabelField field)) return false;

			// Cheap test)
			if (Value != field.Value || IsEnabled != field.IsEnabled) return false;

			return TextStyle.IsEquivalent(field.TextStyle, tolerance);
		}

		/// <summary>
		/// Resolve content of this label, if there are matching tokens
		/// </summary>
		/// <param name="record">Page record</param>
		/// <param name="pageNumber">Page number</param>
		/// <param name="caseName">Sequence name</param>
		/// <param name="isBarcode">Obtains a barcode indicator</param>
		/// <param name="maxBarcodeSegments">Max number of barcode segments (splits etc.)</param>
		/// <returns>Resolved label or empty string if nothing to show</returns>
		public string GetValue(IMediaRecord record, int pageNumber, string caseName, out bool isBarcode,
				int maxBarcodeSegments = 4)
		{
			string v = Value;
			isBarcode = false;

			// A disabled or blank label resolves to empty and never reports a barcode.
			if (!IsEnabled || string.IsNullOrWhiteSpace(v)) return string.Empty;

			foreach (var itemObj in Token.Matches(v))
			{
				string item = itemObj.ToString();
				// The brackets are stripped before parsing, and names are matched
				// case-sensitively. Tokens not in LabelContent stay in the text.
				if (Enum.TryParse(item.Substring(1, item.Length - 2), out LabelContent content))
				{
					if (content == LabelContent.Barcode)
					{
						isBarcode = true;
					}

					string itemValue = GetValue(content, record, pageNumber, caseName,
							maxBarcodeSegments);
					// Replace swaps every copy of the token at once, and a null value removes it.
					// Matches are taken from the original text, so inserted values are never
					// expanded.
					v = v.Replace(item, itemValue);
				}
			}

			return v;
		}

		protected string GetValue(LabelContent content, IMediaRecord record, int pageNumber, string caseName,
				int maxBarcodeSegments = 4)
		{
			switch (content)
			{
				case LabelContent.Barcode:
					// A null record gives "*X*".
					return "*X" + record?.Barcode.ToUpper() + "*";

				case LabelContent.Id:
					if (record is IAnnotationRecord annotation &&
					    annotation.SharedAnnotations.Count > 1)
					{
						return annotation.GetSplitScreenIds(maxBarcodeSegments);
					}
					string id = record?.Barcode;
					// At 4 or more segments the full barcode is returned.
					if (maxBarcodeSegments < 4 && id != null)
					{
						id = BarcodeHelper.ReduceBarcode(id, maxBarcodeSegments);
					}
					return id;

				case LabelContent.Name:
					if (!string.IsNullOrWhiteSpace(record?.Name))
					{
						return record.Name;
					}

					// With no name of its own, the label falls back to the attachment, then the
					// parent. This recurses until a record has a name or is neither type.
					switch (record)
					{
						case IRecordWithAttachment hasAttachment:
							return GetValue(content, hasAttachment.Attachment, pageNumber,
									caseName,
									maxBarcodeSegments);
						case IChildMediaRecord childRecord:
							return GetValue(content, childRecord.Parent, pageNumber, caseName,
									maxBarcodeSegments);
						default:
							return string.Empty;
					}

				case LabelContent.BatesNumber:
					if (record is IL2Media l2Media && !string.IsNullOrWhiteSpace(l2Media.BatesNumber))
					{
						return l2Media.BatesNumber;
					}

					switch (record)
					{
						case IRecordWithAttachment hasAttachment:
							return GetValue(content, hasAttachment.Attachment, pageNumber,
									caseName,
									maxBarcodeSegments);
						case IChildMediaRecord childRecord:
							return GetValue(content, childRecord.Parent, pageNumber, caseName,
									maxBarcodeSegments);
						default:
							return string.Empty;
					}

				case LabelContent.PageNumber:
					// The number is grouped with the separator of the current culture, e.g. 1234
					// gives "1,234" under en-US.
					return $"{pageNumber:N0}";
					
				// If the record is not a scene with an attachment, this case is skipped and the
				// default returns empty.
				case LabelContent.SourceId when record is ISceneRecord scene &&
				                               scene.Attachment != null:
					return GetValue(LabelContent.Id, scene.Attachment, pageNumber, caseName,
							maxBarcodeSegments);

				case LabelContent.CaseName:
					return caseName;

				case LabelContent.Date:
					return DateTime.Now.ToShortDateString();

				case LabelContent.Time:
					return DateTime.Now.ToShortTimeString();

				case LabelContent.DateTime:
					return DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();

				case LabelContent.Empty:
				default:
					return string.Empty;
			}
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
			fields.ForType<LabelField>()
				.Add<LabelPosition>(
					nameof(Position), r => r.Position, (r, v) => r.Position = v)

				.Add<string>(
					nameof(Value), r => r.Value, (r, v) => r.Value = v)

				.Add<bool>(
					nameof(IsEnabled), r => r.IsEnabled, (r, v) => r.IsEnabled = v)

				.Add<TextStyle>(
					nameof(TextStyle), r => r.TextStyle);
		}

		#endregion

		#region Static Methods

		/// <summary>
		/// The nested Format initializer sets members on the instance TextStyle already holds, so
		/// Format must be non-null after construction.
		/// </summary>
		public static TextStyle CreateDefaultTextStyle(
			LabelPosition position = LabelPosition.TopLeft, float fontSize = 22f)
		{
			// Build default/new one
			return new()
			{
				Fill = Drawing.Brushes.SolidBlack,
				Format =
				{
					FontSize = fontSize,
					FontFamily = FontFamily.SourceSans.PersistedName,
					Alignment = position.ToTextAlign()
				}
			};
		}

		#endregion

		#region Properties

		/// <summary>
		/// Position this label should be placed on the page
		/// </summary>
		public LabelPosition Position
		{
			get => _position;
			set
			{
				// Notify to set and update suspension
				if (!Notifier.SetProperty(ref _position, value, nameof(Position))) return;
				TextStyle.Format.Alignment = Position.ToTextAlign();
				OnPropertyChanged(nameof(Position));
			}
		}

		/// <summary>
		/// Whether the label has a human readable value to show on the page
		/// </summary>
		public bool HasValue => !string.IsNullOrWhiteSpace(DisplayValue);

		/// <summary>
		/// Get a user-friendly display value of <see cref="Value"/>
		/// </summary>
		public string DisplayValue
		{
			get
			{
				// Brackets and spaces are trimmed from both ends, so "<Name>" parses. A mixed
				// value like "<Name> <Date>" fails and is shown raw.
				if (Enum.TryParse<LabelContent>(Value?.Trim('<', ' ', '>'), out var content))
				{
					// Humanize splits words, e.g. CaseName gives "Case Name". "Id" is then
					// uppercased, so SourceId gives "Source ID".
					return content.Humanize(LetterCasing.Title).Replace("Id", "ID");
				}

				return Value ?? string.Empty;
			}
		}

		/// <summary>
		/// Repeated label value, where tokens encased in &lt;&gt; align with the
		/// <see cref="LabelContent"/> list
		/// </summary>
		public string Value
		{
			get => _value;
			set
			{
				// Notify to set and update suspension
				if (!Notifier.SetProperty(ref _value, value, nameof(Value))) return;
				// DisplayValue and HasValue derive from Value, so they are raised with it.
				OnPropertyChanged(nameof(DisplayValue));
				OnPropertyChanged(nameof(HasValue));
				OnPropertyChanged(nameof(Value));
			}
		}

		/// <summary>
		/// Is this label active, pertinent or usable?
		/// </summary>
		public bool IsEnabled
		{
			get => _isEnabled;
			set => Notifier.SetProperty(ref _isEnabled, value, nameof(IsEnabled));
		}

		#endregion
	}
}
