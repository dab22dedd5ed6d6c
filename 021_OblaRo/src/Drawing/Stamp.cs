/*
 * Pairs SVG path data with a fill brush and turns them into a filled canvas drawing over a given
 * extent; Stamps holds two ready-made instances.
 */
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	public class Stamp : ConstructibleObject<Stamp>
	{
		public Stamp() { }
		public Stamp(Color color, string data) : this(new SolidColorBrush(color), data)
		{
			
		}

		public Stamp(Brush fill, string data)
		{
			Data = data;
			Fill = fill;
		}
	
        public override void CopyTo(Stamp destination, bool deepCopy = false)
        {
	        // Fill is cloned with the deep-copy flag passed on, while the Data string is assigned
	        // as is.
	        destination.Fill = Fill?.Clone(deepCopy);
			destination.Data = Data;
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not Stamp o)
                return false;

            // A null Fill on this stamp matches any fill, and the tolerance is not passed on to
            // the brush comparison.
            return Data == o.Data && (Fill?.IsEquivalent(o.Fill) ?? true);
        }

        public CanvasDrawing ToDrawing(Extent extent, Brush brush = null)
		{
			// The SVG shape is built from the extent and Data and drawn with this stamp's Fill.
			var m = new Shapes.Svg(extent, Data);
			return new CanvasDrawing(new FilledStyle { Fill = Fill }, m);
		}

		public string Data { get; set; }
		public Brush Fill { get; set; }
	}
    
    public static class Stamps
    {
	    /// <summary>
	    /// Shared static instances with public setters, so a change made to one is seen by every
	    /// user of it.
	    /// </summary>
	    public static Stamp Check { get; } = new Stamp
	    { 
		    Fill = new SolidColorBrush("#FF00A600"),
		    Data = "M11.91,20.94l3.46-5Q20.64,8.48,25.93,1A1.76,1.76,0,0,1,28.67.44c.87.57,1.73,1.17,2.57,1.77a1.53,1.53,0,0,1,.4,2.31Q26.53,11.9,21.39,19.27c-2.23,3.2-4.49,6.38-6.74,9.58a2.46,2.46,0,0,1-3.78.47c-2.8-2.62-5.54-5.3-8.3-7.950-.66-.64-1.32-1.29-1.95-1.95a1.48,1.48,0,0,1,0-2.37c.79-.84,1.61-1.640,2.46-2.42a1.6,1.6,0,0,1,2.3.06c2,1.94,4.08,3.9,6.12,5.85Z".Replace("7.950", "7.95").Replace("1.640", "1.64")
	    };

	    public static Stamp X { get; }     = new Stamp
	    {
		    Fill = new SolidColorBrush("#FFF12020"),
		    Data = "M19.64,15l9.89-9.89a1.62,1.62,0,0,0,0-2.29L27.18.47a1.62,1.62,0,0,0-2.29,0L15,10.36,5.11.47a1.62,1.62,0,0,0-2.29,0L.47,2.82a1.62,1.62,0,0,0,0,2.29L10.36,15,.47,24.89a1.62,1.62,0,0,0,0,2.29l2.35,2.35a1.62,1.62,0,0,0,2.29,0L15,19.64l9.89,9.89a1.62,1.62,0,0,0,2.29,0l2.35-2.35a1.62,1.62,0,0,0,0-2.29Z"
	    };
    }
}
