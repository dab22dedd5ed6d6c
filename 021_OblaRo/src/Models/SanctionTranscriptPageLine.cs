using OblaRo.Data;
using OblaRo.Transcripts;

namespace OblaRo.Models
{
    /// <summary>
    /// One transcript line row; PrimaryKey maps onto Index, so Index is the stored key.
    /// </summary>
    public class SanctionTranscriptPageLine : Record<SanctionTranscriptPageLine>
    {
        private int _index;
        private float _timecode;
        private string _timeStamp;
        private string _temp;
        private int _pageNum;
        private int _lineNum;
        private bool _noDisplay;
        private string _text;
        private bool _redact;

        public SanctionTranscriptPageLine(IDataContext dataContext)
            : base(dataContext) { }


        /// <summary>
        /// Splits the transcript line into prefix and basic text.
        /// </summary>
        /// <param name="prefix">Output the prefix text.</param>
        /// <returns>Transcript basic line text.</returns>
        public string GetTextOnly(out string prefix)
        {
            // Every early return below leaves prefix empty; only a synced line that parses can set
            // it.
            prefix = string.Empty;

            // If line number is 0, this is an unnumbered line.
            // Do not process prefix on unnumbered lines.
            if (LineNum == 0)
                return Text ?? string.Empty;

            // A null Text returns an empty string.
            string text = Text;
            if (text == null)
                return string.Empty;

            // Only spaces are trimmed; a leading tab keeps the line number from matching.
            var trimText = text.TrimStart(' ');

            // DBL-1131: If only line is "01" or "02" (for some reason not spaces in front), assume there is no text.
            var nonText = new string[] { LineNum.ToString(), "0" + LineNum };
            // Only beginning of line means text contains only spaces on the line.
            // No text - There would not be any spaces or two spaces if no text.
            if (Array.Exists(nonText, s => s == trimText))
                return string.Empty;

            // If the text starts with a line number.
            foreach (var l in nonText)
            {
                // The trailing space is required, so "05" inside "050" is not taken as a number.
                // For LineNum 5 and "  05 Q. Yes", "5 " fails, "05 " matches, and text becomes "
                // Q. Yes" with its leading space kept.
                if (trimText.StartsWith(l + " "))
                {
                    text = trimText.Substring(l.Length);
                    break;
                }
            }

            // Note that 'temp' is not used in OblaRo.

            // V4 did add this prefix processing to reporter maintained transcripts.
            // It did not add prefix processing to attorney maintained transcripts.
            // There is a 'temp' flag on the SanctionTranscriptPageLine table.
            // This 'temp' flag does not exist on any V4 code.
            // It was apparently added for use in some expirmental code.
            // We are using some of the remaing code here to support prefix parsing.
            if (!IsSynced())
                return text;

            // Only synced lines get here, so unsynced lines keep whatever leading spaces survived
            // the number strip.
            if (TranscriptToolkit.TryParsePrefixAndText(text, out var p1, out var text1))
            {
                prefix = p1;
                return text1;
            }

            // When no prefix parses, leading spaces are still dropped for synced lines.
            return text.TrimStart(' ');
        }

        public int GetPageLine()
        {
            return PageNum * 100 + Math.Max(LineNum, 1);
        }

        public bool IsSynced()
        {
            // A zero or negative timecode counts as unsynced.
            return Timecode > 0;
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<SanctionTranscriptPageLine>()
                .Add(nameof(Index),     r => r.Index,     (r, v) => r.Index = v,     keyField: DataKeyField.PrimaryIndex)
                .Add(nameof(Timecode),  r => r.Timecode,  (r, v) => r.Timecode = v)
                .Add(nameof(TimeStamp), r => r.TimeStamp, (r, v) => r.TimeStamp = v)
                .Add(nameof(Temp),      r => r.Temp,      (r, v) => r.Temp = v)
                .Add(nameof(PageNum),   r => r.PageNum,   (r, v) => r.PageNum = v)
                .Add(nameof(LineNum),   r => r.LineNum,   (r, v) => r.LineNum = v)
                .Add(nameof(NoDisplay), r => r.NoDisplay, (r, v) => r.NoDisplay = v)
                .Add(nameof(Text),      r => r.Text,      (r, v) => r.Text = v)
                .Add(nameof(Redact),    r => r.Redact,    (r, v) => r.Redact = v)
                ;
        }

        public int Index
        {
            get => _index;
            set => Notifier.SetProperty(ref _index, value);
        }

        public float Timecode
        {
            get => _timecode;
            set => Notifier.SetProperty(ref _timecode, value);
        }

        public string TimeStamp
        {
            get => _timeStamp;
            set => Notifier.SetProperty(ref _timeStamp, value);
        }

        public string Temp
        {
            get => _temp;
            set => Notifier.SetProperty(ref _temp, value);
        }

        public int PageNum
        {
            get => _pageNum;
            set => Notifier.SetProperty(ref _pageNum, value);
        }

        public int LineNum
        {
            get => _lineNum;
            set => Notifier.SetProperty(ref _lineNum, value);
        }

        public bool NoDisplay
        {
            get => _noDisplay;
            set => Notifier.SetProperty(ref _noDisplay, value);
        }

        public string Text
        {
            get => _text;
            set => Notifier.SetProperty(ref _text, value);
        }

        public bool Redact
        {
            get => _redact;
            set => Notifier.SetProperty(ref _redact, value);
        }

        public override int PrimaryKey
        {
            get => Index;
            set => Index = value;
        }
    }
}
