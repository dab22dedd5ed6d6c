using System.Globalization;

namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// How well a parse fits its source. Coverage, consistency and page shape each run from 0 to 1;
/// their mean is weighted by the interpreter's prior.
/// </summary>
public class TranscriptParseScore
{
    public double Prior { get; set; }

    public double Coverage { get; set; }

    public double Consistency { get; set; }

    public double PageShape { get; set; }

    public double Total => Prior * (Coverage + Consistency + PageShape) / 3.0;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture,
        "score {0:0.000} (prior {1:0.##}, coverage {2:0.000}, consistency {3:0.000}, page shape {4:0.000})",
        Total, Prior, Coverage, Consistency, PageShape);
}
