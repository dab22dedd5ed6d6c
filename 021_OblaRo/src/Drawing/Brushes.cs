/*
 * Supplies ready-made brushes as static properties: solid brushes around a named color, pattern
 * brushes that layer StripeElement parts over a base color, and linear gradient brushes built from
 * stops along the diagonal from (0,0) to (1,1). Each property builds a new brush on every read, so
 * a caller can change the brush it gets without affecting later reads. Each pattern getter creates
 * a PatternBrush, fills its Parts list with a single AddRange of a read-only array, and returns
 * it. The array order is the order in which the parts enter Parts.
 */
namespace OblaRo.Drawing;

/// <summary>
/// Provides access to common OblaRo brush definitions.
/// </summary>
public static class Brushes
{
	/// <summary>
	/// Built with the parameterless constructor, so it carries no color argument, unlike the three
	/// solid brushes below.
	/// </summary>
	public static SolidColorBrush Transparent => new SolidColorBrush();
	public static SolidColorBrush SolidBlack => new SolidColorBrush(Colors.Black);
	public static SolidColorBrush SolidRed => new SolidColorBrush(Colors.Red);
	public static SolidColorBrush SolidWhite => new SolidColorBrush(Colors.White);
	/// <summary>
	/// Two stripe families at 15 and 105 degrees, which are 90 degrees apart, form a crosshatch.
	/// Within this brush the first six stripes share one period of Thickness plus Gap: 44+44, 1+87
	/// and 2+86 all give 88. Only the last, fine stripe at 150 degrees uses its own period, 0.3+3.
	/// </summary>
	public static PatternBrush Lumberjack
	{
		get
		{
			// The white base color shows through wherever no stripe covers it.
			PatternBrush brush = new PatternBrush() { BaseColor = Colors.White };
			// q and g are each shared by a perpendicular pair of stripes, so both directions of
			// the crosshatch blend identically.
			Color q = new Color("#99000000");
			Color g = new Color("#6600cc00");

			brush.Parts.AddRange(new PatternElement[]
			{
				new StripeElement()
				{
					// Each stripe at 15 degrees has a twin at 105 degrees with the same color,
					// thickness and gap. The twin's offset moves from the X component to the Y
					// component to match the rotated direction.
					Angle = 15,
					BlendColor = q,
					IsColorReadOnly = true,
					Thickness = 44,
					Gap = 44,
					Offset = new Spatial.Vector(2f/72f, 0)
				},
				new StripeElement()
				{
					Angle = 105,
					BlendColor = q,
					IsColorReadOnly = true,
					Thickness = 44,
					Gap = 44,
					Offset = new Spatial.Vector(0, 2f/72f)
				},
				new StripeElement()
				{
					Angle = 15,
					BlendColor = new Color("#22ffffff"),
					IsColorReadOnly = true,
					Thickness = 1f,
					Gap = 74f + 13f,
					Offset = new Spatial.Vector(5f/44f, 0)
				},
				new StripeElement()
				{
					Angle = 105,
					BlendColor = new Color("#22ffffff"),
					IsColorReadOnly = true,
					Thickness = 1f,
					Gap = 74f + 13f,
					Offset = new Spatial.Vector(0, 5f/44f)
				},
				new StripeElement()
				{
					Angle = 15,
					BlendColor = g,
					IsColorReadOnly = true,
					Thickness = 2,
					Gap = 86,
					Offset = new Spatial.Vector(3f/54f, 0)
				},
				new StripeElement()
				{
					Angle = 105,
					BlendColor = g,
					IsColorReadOnly = true,
					Thickness = 2,
					Gap = 86,
					Offset = new Spatial.Vector(0, 3f/54f)
				},
				new StripeElement()
				{
					Angle = 150,
					BlendColor = new Color("#ff000000"),
					IsColorReadOnly = true,
					Thickness = 0.3f,
					Gap = 3
				}
			}.ToReadOnly());
			// The brush returned has seven parts, in the order they were listed.
			return brush;
		}
	}
	/// <summary>
	/// All stripe sizes are raw numbers times s. Offsets are raw numbers times s divided by 792.
	/// For example, the first stripe gives Thickness 175*0.5 = 87.5, Gap 265*0.5 = 132.5 and Offset
	/// 165/792, about 0.208. Every colored stripe's raw Thickness plus Gap comes to 440 (175+265,
	/// 60+380, 50+390, 10+430), so all of them repeat every 220 units and stay aligned with one
	/// another.
	/// </summary>
	public static PatternBrush Plaid
	{
		get
		{
			PatternBrush brush = new PatternBrush() { BaseColor = Colors.White };
			Color q = new Color("#55009900");
			Color g = new Color("#66000000");
			Color r = new Color("#66ff0000");
			Color y = new Color("#99ffffff");
			Color v = new Color("#99ffff00");
			// d is the base angle for every stripe. Each stripe at d has a partner at d + 90 for
			// the perpendicular direction, and the final overlay stripe sits at d + 45, which is
			// 35 degrees.
			float d = -10f;
			// s is the scale factor. Changing it resizes every thickness, gap and offset together
			// and keeps their common period at 440*s.
			float s = 0.5f;
			brush.Parts.AddRange(new PatternElement[]
			{
				new StripeElement()
				{
					// The stripes are listed as pairs: X offset for angle d, Y offset for angle d
					// + 90. The offsets 60 and 270 place two g bands, 180 and 200 place two r
					// bands, and 400 and 420 place the y and v bands within the shared period.
					Angle = d,
					BlendColor = q,
					IsColorReadOnly = true,
					Thickness = 175 * s,
					Gap = 265 * s,
					Offset = new Spatial.Vector((330 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = q,
					IsColorReadOnly = true,
					Thickness = 175 * s,
					Gap = 265 * s,
					Offset = new Spatial.Vector(0, (330 * s) / 792)
				},
				new StripeElement()
				{
					Angle = d,
					BlendColor = g,
					IsColorReadOnly = true,
					Thickness = 60 * s,
					Gap = 380 * s,
					Offset = new Spatial.Vector((60 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = g,
					IsColorReadOnly = true,
					Thickness = 60 * s,
					Gap = 380 * s,
					Offset = new Spatial.Vector(0, (60 * s) / 792)
				},
				new StripeElement()
				{
					Angle = d,
					BlendColor = g,
					IsColorReadOnly = true,
					Thickness = 60 * s,
					Gap = 380 * s,
					Offset = new Spatial.Vector((270 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = g,
					IsColorReadOnly = true,
					Thickness = 60 * s,
					Gap = 380 * s,
					Offset = new Spatial.Vector(0, (270 * s) / 792)
				},
				new StripeElement()
				{
					Angle = d,
					BlendColor = new Color("#33000000"),
					IsColorReadOnly = true,
					Thickness = 50 * s,
					Gap = 390 * s,
					Offset = new Spatial.Vector((-50 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = new Color("#33000000"),
					IsColorReadOnly = true,
					Thickness = 50 * s,
					Gap = 390 * s,
					Offset = new Spatial.Vector(0, (-50 * s) / 792)
				},
				new StripeElement()
				{
					Angle = d,
					BlendColor = r,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector((180 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = r,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector(0, (180 * s) / 792)
				},
				new StripeElement()
				{
					Angle = d,
					BlendColor = r,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector((200 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = r,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector(0, (200 * s) / 792)
				},
				new StripeElement()
				{
					Angle = d,
					BlendColor = y,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector((400 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = y,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector(0, (400 * s) / 792)
				},
				new StripeElement()
				{
					Angle = d,
					BlendColor = v,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector((420 * s) / 792, 0)
				},
				new StripeElement()
				{
					Angle = d + 90,
					BlendColor = v,
					IsColorReadOnly = true,
					Thickness = 10 * s,
					Gap = 430 * s,
					Offset = new Spatial.Vector(0, (420 * s) / 792)
				},
				new StripeElement
				{
					Angle = d + 45,
					BaseColor = new Color("#66FFFFFF"),
					BlendColor = Colors.White,
					Thickness = 4f * s,
					Gap = 4f * s,
				}
			}.ToReadOnly());
			return brush;
		}
	}
	/// <summary>
	/// DiagonalThin, DiagonalThinner and DiagonalThick differ only in stripe size. Each uses one
	/// 45-degree stripe whose gap equals its thickness (5, 2 and 20), so stripes and gaps alternate
	/// at equal width.
	/// </summary>
	public static PatternBrush DiagonalThin
	{
		get
		{
			PatternBrush brush = new PatternBrush() { BaseColor = Colors.White };
			brush.Parts.AddRange(new PatternElement[]
			{
				new StripeElement()
				{
					Angle = 45,
					BlendColor = new Color("#33000000"),
					IsColorReadOnly = true,
					Thickness = 5,
					Gap = 5,
				}
			}.ToReadOnly());
			return brush;
		}
	}

    /// <summary>
    /// Gives the same pattern as DiagonalThin with 2-unit stripes and gaps. The initializer sets
    /// IsColorReadOnly before BlendColor, but both are set.
    /// </summary>
    public static PatternBrush DiagonalThinner
    {
        get
        {
            PatternBrush brush = new PatternBrush() { BaseColor = Colors.White };
            brush.Parts.AddRange(new PatternElement[]
            {
                new StripeElement()
                {
                    Angle = 45,
                    IsColorReadOnly = true,
                    BlendColor = new Color("#33000000"),
                    Thickness = 2,
                    Gap = 2,
                }
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Gives the same pattern as DiagonalThin with 20-unit stripes and gaps, for a period of 40.
    /// </summary>
    public static PatternBrush DiagonalThick
    {
        get
        {
            PatternBrush brush = new PatternBrush() { BaseColor = Colors.White };
            brush.Parts.AddRange(new PatternElement[]
            {
                new StripeElement()
                {
                    Angle = 45,
                    IsColorReadOnly = true,
                    BlendColor = new Color("#33000000"),
                    Thickness = 20,
                    Gap = 20,
                }
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Unlike the diagonal brushes above, this one sets no BaseColor, BlendColor or
    /// IsColorReadOnly. The stripe and brush keep whatever defaults their types give them.
    /// </summary>
    public static PatternBrush DiagonalSpaced
    {
        get
        {
            PatternBrush brush = new PatternBrush() { };
            brush.Parts.AddRange(new PatternElement[]
            {
                new StripeElement()
                {
                    Angle = 45,
                    Thickness = 5,
                    Gap = 5,
                }
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Gives the same uncolored pattern as DiagonalSpaced with 2-unit stripes and gaps.
    /// </summary>
    public static PatternBrush DiagonalSpacedThin
    {
        get
        {
            PatternBrush brush = new PatternBrush() { };
            brush.Parts.AddRange(new PatternElement[]
            {
                new StripeElement()
                {
                    Angle = 45,
                    Thickness = 2,
                    Gap = 2,
                }
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Sets no BaseColor. It stacks four 30-degree stripes with different periods: 3+8.5 = 11.5,
    /// 6.5+5 = 11.5, 2.5+9 = 11.5 and 1.5+10 = 11.5. All four repeat together, and the offsets only
    /// shift where each band falls within that period.
    /// </summary>
    public static PatternBrush DiagonalSpaced2
    {
        get
        {
            PatternBrush brush = new PatternBrush() { };
            brush.Parts.AddRange(new PatternElement[]
            {
				new StripeElement()
                {
                    // Only the second stripe carries no color of its own. The other three each set
                    // a BlendColor marked read-only.
                    Angle = 30,
                    BlendColor = new Color("#33000000"),
                    IsColorReadOnly = true,
                    Thickness = 3,
                    Gap = 8.5f,
                    Offset = new Spatial.Vector(6.5f/792f, 0),
                },
				new StripeElement()
                {
                    Angle = 30,
                    Thickness = 6.5f,
                    Gap = 5,
                },
				new StripeElement()
                {
                    Angle = 30,
                    BlendColor = new Color("#22000000"),
                    IsColorReadOnly = true,
                    Thickness = 2.5f,
                    Gap = 9,
                    Offset = new Spatial.Vector(5f/660f, 0),
                },
				new StripeElement()
                {
                    Angle = 30,
                    BlendColor = new Color("#42ffffff"),
                    IsColorReadOnly = true,
                    Thickness = 1.5f,
                    Gap = 10,
                    Offset = new Spatial.Vector(1f/792f, 0),
                }
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Two uncolored stripes at 45 and -45 degrees, which are 90 degrees apart, cross to form an X
    /// grid with a period of 2+8 = 10. CrossOut below uses the same layout with 1+3 = 4.
    /// </summary>
    public static PatternBrush CrossOutLarge
    {
        get
        {
            PatternBrush brush = new PatternBrush() { };
            brush.Parts.AddRange(new PatternElement[]
            {
				new StripeElement()
                {
                    Angle = 45,
                    Thickness = 2,
                    Gap = 8,
                },
                new StripeElement()
                {
                    Angle = -45,
                    Thickness = 2,
                    Gap = 8,
                },
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Uses the same crossing stripes as CrossOutLarge at a finer scale, 1-unit lines every 4
    /// units, with no colors set.
    /// </summary>
    public static PatternBrush CrossOut
    {
        get
        {
            PatternBrush brush = new PatternBrush() { };
            brush.Parts.AddRange(new PatternElement[]
            {
				new StripeElement()
                {
                    Angle = 45,
                    Thickness = 1,
                    Gap = 3,
                },
                new StripeElement()
                {
                    Angle = -45,
                    Thickness = 1,
                    Gap = 3,
                },
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Uses the same geometry as CrossOutLarge but adds a white base and gives both stripes the
    /// shared color q, marked read-only.
    /// </summary>
    public static PatternBrush CrossOutLargeRed
    {
        get
        {
            PatternBrush brush = new PatternBrush() { BaseColor = Colors.White };
            Color q = new Color("#cccc0000");
            brush.Parts.AddRange(new PatternElement[]
            {
				new StripeElement()
                {
                    Angle = 45,
					BlendColor = q,
					IsColorReadOnly = true,
                    Thickness = 2,
                    Gap = 8,
                },
                new StripeElement()
                {
                    Angle = -45,
					BlendColor = q,
					IsColorReadOnly = true,
                    Thickness = 2,
                    Gap = 8,
                },
            }.ToReadOnly());
            return brush;
        }
    }

    /// <summary>
    /// Uses the same geometry as CrossOut, with the white base and shared q color of
    /// CrossOutLargeRed.
    /// </summary>
    public static PatternBrush CrossOutRed
    {
        get
        {
            PatternBrush brush = new PatternBrush() { BaseColor = Colors.White };
            Color q = new Color("#cccc0000");
            brush.Parts.AddRange(new PatternElement[]
            {
				new StripeElement()
                {
                    Angle = 45,
					BlendColor = q,
					IsColorReadOnly = true,
                    Thickness = 1,
                    Gap = 3,
                },
                new StripeElement()
                {
                    Angle = -45,
					BlendColor = q,
					IsColorReadOnly = true,
                    Thickness = 1,
                    Gap = 3,
                },
			}.ToReadOnly());
			return brush;
		}
	}
	/// <summary>
	/// The gradient runs from (0,0) to (1,1). Six stops are placed 0.2 apart, from 1 down to 0, and
	/// each sets a read-only BlendColor. They are added in descending offset order.
	/// </summary>
	public static LinearGradientBrush Unicorn
	{
		get
		{
			LinearGradientBrush brush = new LinearGradientBrush()
			{
				GradientBegin = new Spatial.Point(0,0),
				GradientEnd = new Spatial.Point(1,1),
			};
			// Each stop builds its color from four integer components.
			brush.Stops.Add(new GradientStop()
			{
				Offset = 1,
				BlendColor = new Color(255,255,0,0),
                IsColorReadOnly = true
            });
			brush.Stops.Add(new GradientStop()
			{
				Offset = 0.8f,
				BlendColor = new Color(238,255,102,0),
				IsColorReadOnly = true
			});
			brush.Stops.Add(new GradientStop()
			{
				Offset = 0.6f,
				BlendColor = new Color(204,238,221,0),
				IsColorReadOnly = true
			});
			brush.Stops.Add(new GradientStop()
			{
				Offset = 0.4f,
				BlendColor = new Color(153,0,153,0),
				IsColorReadOnly = true
			});
			brush.Stops.Add(new GradientStop()
			{
				Offset = 0.2f,
				BlendColor = new Color(102,0,0,170),
				IsColorReadOnly = true
			});
			brush.Stops.Add(new GradientStop()
			{
				Offset = 0,
				BlendColor = new Color(51,153,0,153),
				IsColorReadOnly = true
			});
			return brush;
		}
	}

	/// <summary>
	/// Two stops at 0 and 1 set BaseColor rather than BlendColor and carry no read-only flag. They
	/// differ only in their first component, which goes from 0 to 255 along the diagonal.
	/// </summary>
	public static LinearGradientBrush FadeIn
	{
		get
		{
			LinearGradientBrush brush = new LinearGradientBrush()
			{
				GradientBegin = new Spatial.Point(0, 0),
				GradientEnd = new Spatial.Point(1, 1),
			};
			brush.Stops.Add(new GradientStop()
			{
				Offset = 0,
				BaseColor = new Color(0, 255, 255, 255),
			});
			brush.Stops.Add(new GradientStop()
			{
				Offset = 1,
				BaseColor = new Color(255, 255, 255, 255),
			});
			return brush;
		}
	}

	/// <summary>
	/// Mirrors FadeIn: the same two stops with their first components swapped, so that component
	/// goes from 255 at offset 0 to 0 at offset 1.
	/// </summary>
	public static LinearGradientBrush FadeOut
	{
		get
		{
			LinearGradientBrush brush = new LinearGradientBrush()
			{
				GradientBegin = new Spatial.Point(0, 0),
				GradientEnd = new Spatial.Point(1, 1),
			};
			brush.Stops.Add(new GradientStop()
			{
				Offset = 0,
				BaseColor = new Color(255, 255, 255, 255),
			});
			brush.Stops.Add(new GradientStop()
			{
				Offset = 1,
				BaseColor = new Color(0, 255, 255, 255),
			});
			return brush;
		}
	}
}
