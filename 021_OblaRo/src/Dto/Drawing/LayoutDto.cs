/*
 * Converts a layout to a serializable form and back. The constructor records fields for each
 * layout kind the object matches: positioned, stack, fit, range and split. CopyTo applies the
 * fields that have values to an existing layout of the matching kinds. Most values travel in value
 * holders or viewport DTOs, but the stack layout's normalized range travels as text, written by
 * Range.ToString and read back by Range.TryParse.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;

namespace OblaRo.Dto.Drawing
{
    [XmlType("Layout")]
    public class LayoutDto : CreateableDto<Layout>
    {
        public LayoutDto() : base("Layout") { }

        public LayoutDto( Layout layout ) : base( layout, "Layout" ) {
            if ( layout is PositionedLayout positionedLayout ) {
                X = Dto.Create( positionedLayout.X );
                Y = Dto.Create( positionedLayout.Y );
            }

            // The range is stored as a string, so whatever Range.ToString produces must remain
            // parseable by Range.TryParse, or CopyTo silently skips it.
            if ( layout is StackLayout stackLayout )
                NormalizedRange = stackLayout.NormalizedRange.ToString();

            if ( layout is FitLayout fitLayout ) {
                // The fit range and the range are snapshotted into ViewportDto objects, and in
                // CopyTo they are copied into the destination's existing viewports rather than
                // replacing them.
                FitRange = new ViewportDto( fitLayout.FitRange );
                HorizontalAlign = Dto.Create( fitLayout.HorizontalAlign );
                VerticalAlign = Dto.Create( fitLayout.VerticalAlign );
                Fit = Dto.Create( fitLayout.Fit );
            }

            if ( layout is RangeLayout rangeLayout )
                Range = new ViewportDto( rangeLayout.Range );

            if ( layout is SplitLayout splitLayout ) {
                Index = Dto.Create( splitLayout.Index );
                Count = Dto.Create( splitLayout.Count );
            }
        }

        public override void CopyTo( Layout destination, bool deepCopy = false ) {
            // When the string is null or fails to parse, the stack layout keeps its current
            // normalized range.
            OblaRo.Range normalizedRange = default;
            if ( destination is StackLayout stackLayout
                && NormalizedRange != null && OblaRo.Range.TryParse( NormalizedRange, out normalizedRange ) )
                stackLayout.NormalizedRange = normalizedRange;

            // X and Y are applied independently, so a DTO carrying only one coordinate moves the
            // layout along that axis alone.
            if ( destination is PositionedLayout positionedLayout ) {
                if ( Y.TryGetValue( out var y ) )
                    positionedLayout.Y = y;
                if ( X.TryGetValue( out var x ) )
                    positionedLayout.X = x;
            }

            if ( destination is RangeLayout rangeLayout && Range.TryCreate( out var range ) )
                range.CopyTo( rangeLayout.Range );

            if ( destination is FitLayout fitLayout ) {
                if ( FitRange.TryCreate( out var fitRange ) )
                    fitRange.CopyTo( fitLayout.FitRange );
                if ( HorizontalAlign.TryGetValue(out var horizontalAlign ) )
                    fitLayout.HorizontalAlign = horizontalAlign;
                if ( VerticalAlign.TryGetValue( out var verticalAlign ) )
                    fitLayout.VerticalAlign = verticalAlign;
                if ( Fit.TryGetValue( out var layoutFit ) )
                    fitLayout.Fit = layoutFit;
            }

            // Index and Count are applied independently, so a DTO carrying only one leaves the
            // other as it is.
            if ( destination is SplitLayout splitLayout ) {
                if ( Index.TryGetValue( out var index ) )
                    splitLayout.Index = index;
                if ( Count.TryGetValue( out var count ) )
                    splitLayout.Count = count;
            }
        }

        public ValueDto<HorizontalAlign> HorizontalAlign { get; set; }
        public ValueDto<VerticalAlign> VerticalAlign { get; set; }
        public ValueDto<Fit> Fit { get; set; }
        public ViewportDto FitRange { get; set; }
        public ViewportDto Range { get; set; }
        public string? NormalizedRange { get; set; }
        public ValueDto<float> X { get; set; }
        public ValueDto<float> Y { get; set; }
        public ValueDto<int> Index { get; set; }
        public ValueDto<int> Count { get; set; }
    }
}
