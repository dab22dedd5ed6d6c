using System.Text.RegularExpressions;
using OblaRo.Application;

namespace OblaRo.Transcripts;

/// <summary>
/// The patterns that sort transcript lines for the forced aligner: lines nobody speaks (headings,
/// rules, parentheticals) and the videographer's and reporter's remarks that open and close a
/// deposition or a segment of it. The "Inaudible" headings are matched as typed in capitals,
/// letter-spaced or not ("PROCEEDINGS", "P R O C E E D I N G S"); the spoken remarks in any case,
/// after an optional speaker identifier ("THE VIDEOGRAPHER: We are back on the record.").
/// </summary>
public static partial class TranscriptRegex
{
    /// <summary>"Q." / "A:" / "Q " at the start of a question or answer line.</summary>
    [GeneratedRegex(@"^[QA][\.:]?(\s|$)")]
    public static partial Regex BeginsWithQaPrefix();

    /// <summary>
    /// Rules and ornaments made of punctuation, alone or around a few letters: "- - -",
    /// "* * *", "--oOo--".
    /// </summary>
    [GeneratedRegex(@"([-*=_~#]\s*){3,}|[-*=_~#]{2,}\s*\w+\s*[-*=_~#]{2,}")]
    public static partial Regex HasInaudiblePunctuation();

    /// <summary>A heading in capitals with no punctuation: "DIRECT EXAMINATION", "INDEX".</summary>
    [GeneratedRegex(@"^(?=.*\p{Lu}{3})[\p{Lu}\d\s]+$")]
    public static partial Regex IsAllCapsNoPunctuation();

    /// <summary>Four or more punctuation marks or symbols in a row, such as dot leaders.</summary>
    [GeneratedRegex(@"[\p{P}\p{S}]{4,}")]
    public static partial Regex HasTooManyConsecutiveInaudibleCharacters();

    /// <summary>A speaker identifier with nothing after it: "MR. SMITH:", "THE WITNESS:".</summary>
    [GeneratedRegex(@"^\p{Lu}[\p{Lu}\.'\-\s]*:\s*$")]
    public static partial Regex IsSpeakerIdentifierOnly();

    /// <summary>A speaker identifier leading a line: "THE WITNESS: (Nods head.)".</summary>
    [GeneratedRegex(@"^\p{Lu}[\p{Lu}\.'\-\s]{1,40}:")]
    public static partial Regex BeginsWithSpeakerIdentifier();

    /// <summary>A line of punctuation (and symbols) alone: "(.)", "* * *".</summary>
    [GeneratedRegex(@"^[\p{P}\p{S}\s]+$")]
    public static partial Regex IsPunctuationOnly();

    /// <summary>"EXAMINATION", "CROSS-EXAMINATION", "FURTHER DIRECT EXAMINATION BY ...".</summary>
    [GeneratedRegex(@"^[\p{Lu}\-\s]*E\s?X\s?A\s?M\s?I\s?N\s?A\s?T\s?I\s?O\s?N\b")]
    public static partial Regex BeginsWithInaudibleExamination();

    /// <summary>"APPEARANCES", "A P P E A R A N C E S".</summary>
    [GeneratedRegex(@"^\s*A\s?P\s?P\s?E\s?A\s?R\s?A\s?N\s?C\s?E\s?S?\b")]
    public static partial Regex BeginsWithInaudibleAppearances();

    /// <summary>"ERRATA", "ERRATA SHEET", "E R R A T A".</summary>
    [GeneratedRegex(@"^\s*E\s?R\s?R\s?A\s?T\s?A\b")]
    public static partial Regex BeginsWithInaudibleErrata();

    /// <summary>"EXHIBITS", "INDEX TO EXHIBITS", "E X H I B I T S".</summary>
    [GeneratedRegex(@"^\s*(INDEX\s+(TO|OF)\s+)?E\s?X\s?H\s?I\s?B\s?I\s?T\s?S\b")]
    public static partial Regex BeginsWithInaudibleExhibits();

    /// <summary>"PROCEEDINGS", "P R O C E E D I N G S".</summary>
    [GeneratedRegex(@"^\s*P\s?R\s?O\s?C\s?E\s?E\s?D\s?I\s?N\s?G\s?S\b")]
    public static partial Regex BeginsWithInaudibleProceedings();

    /// <summary>"BY MR. SMITH:", "QUESTIONS BY MS. JONES:".</summary>
    [GeneratedRegex(@"^\s*(QUESTIONS\s+)?BY\s+(MR|MS|MRS|MISS|DR)\.?\s+\p{Lu}")]
    public static partial Regex BeginsWithQuestionsBy();

    /// <summary>
    /// The videographer opening the deposition: "Good morning. We are on the record at 9:02
    /// a.m."; not "back on the record", which opens a later segment.
    /// </summary>
    [GeneratedRegex(@"^([\w\.'\-\s]+:\s*)?(good\s+(morning|afternoon|evening)[\.,!]?\s*)?(we\s+are|we're|we\s+will\s+be|we'll\s+be|this\s+is)\b(?!.*\bback\s+on\b).*\bon\s+the\s+(video\s+)?record\b", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithDepoOnRecord();

    /// <summary>"This is the videotaped deposition of JOHN DOE, taken in the matter of ...".</summary>
    [GeneratedRegex(@"^([\w\.'\-\s]+:\s*)?(good\s+(morning|afternoon|evening)[\.,!]?\s*)?(this\s+is|here\s+begins|we\s+are\s+here\s+for)\b.*\bdeposition\b.*\b(in\s+the\s+matter\s+of|in\s+the\s+case\s+of|taken\s+in)\b", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithDepoTakenInTheMatter();

    /// <summary>
    /// The videographer opening a later segment: "We are back on the record", "This is the
    /// beginning of media number 2".
    /// </summary>
    [GeneratedRegex(@"^([\w\.'\-\s]+:\s*)?(((we\s+are|we're)\s+(now\s+)?)?(going\s+)?back\s+on\s+(the\s+)?(video\s+)?record\b|this\s+(is|marks)\s+the\s+beginning\s+of\s+(media|tape|disc|disk|video|file)\b)", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithSegmentOnRecord();

    /// <summary>The videographer leaving the record: "We are off the record at 10:31 a.m.".</summary>
    [GeneratedRegex(@"^([\w\.'\-\s]+:\s*)?(((we\s+are|we're)\s+(now\s+)?)?(going\s+)?off\s+(the\s+)?(video\s+)?record\b|this\s+(is|marks)\s+the\s+end\s+of\s+(media|tape|disc|disk|video|file)\b)", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithSegmentOffRecord();

    /// <summary>
    /// The last off-record remark, which may follow the closing words: "This concludes today's
    /// testimony, and we are off the record at 4:30 p.m.".
    /// </summary>
    [GeneratedRegex(@"^([\w\.'\-\s]+:\s*)?[^:]*?\b(going\s+)?off\s+(the\s+)?(video\s+)?record\b", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithDepoOffRecord();

    /// <summary>"This concludes the deposition of ...", "The deposition is now adjourned".</summary>
    [GeneratedRegex(@"^([\w\.'\-\s]+:\s*)?((this|that)\s+(concludes|completes|ends)\b.*\b(deposition|testimony|proceedings?)\b|(the|this)\s+deposition\s+is\s+(now\s+)?(concluded|adjourned|over)\b)", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithDepoConcluded();

    /// <summary>"(Whereupon, the deposition was concluded at 4:30 p.m.)".</summary>
    [GeneratedRegex(@"^[\(\[]?\s*(whereupon,?\s+)?(the\s+)?(video(taped)?\s+)?deposition\s+((was|is)\s+)?(concluded|adjourned|ended)\b", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithInaudibleDepoConcluded();

    /// <summary>"(FURTHER DEPONENT SAITH NOT.)".</summary>
    [GeneratedRegex(@"^[\(\[]?\s*(and\s+)?further\s+(the\s+)?(deponent|witness|affiant)\s+saith\s+not\b", RegexOptions.IgnoreCase)]
    public static partial Regex IsInaudibleFurtherDeponentSaithNot();

    /// <summary>"(Witness excused.)", "(The witness was excused.)".</summary>
    [GeneratedRegex(@"^[\(\[]?\s*(the\s+)?witness\s+(was\s+|is\s+)?excused\b", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithInaudibleWitnessExcused();

    /// <summary>"(Recess taken.)", "(A brief recess was taken.)", "(Lunch break.)".</summary>
    [GeneratedRegex(@"^[\(\[]?\s*(whereupon,?\s+)?(a\s+|the\s+)?(short\s+|brief\s+|lunch(eon)?\s+|morning\s+|afternoon\s+)?(recess|break)\b", RegexOptions.IgnoreCase)]
    public static partial Regex BeginsWithInaudibleRecessTaken();

    /// <summary>"IT IS HEREBY STIPULATED AND AGREED ...", "STIPULATIONS".</summary>
    [GeneratedRegex(@"\bstipulat(ed|ion|ions|es)\b", RegexOptions.IgnoreCase)]
    public static partial Regex HasStipulations();

    /// <summary>
    /// The witness sworn in: "JOHN DOE, having been first duly sworn, testified as follows:".
    /// </summary>
    public static Regex IsSwearingIn() => CommonRegex.ReporterCertificateRegex;
}
