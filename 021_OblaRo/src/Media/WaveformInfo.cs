/*
 * Works out how to draw a waveform for a time range into a pixel area. Create clips the range to
 * the media's length, finds the pixel offset and width of the visible part, and divides the
 * samples, counted across all channels, among pixels and peaks. An empty range, or one that misses
 * the media entirely, yields an instance with default values.
 */
using System;
using OblaRo.Extensions;
using OblaRo.Settings;
namespace OblaRo.Media;
public class WaveformInfo
{
    public WaveformSettings Settings{get;private set;}= new();
    /// <summary>
    /// Private so instances come only from Create.
    /// </summary>
    private WaveformInfo()
    {
    }
    public static WaveformInfo Create(int samplesPerSecond,int channelCount,TimeSpan totalTime,TimeRange range,Spatial.SizeI size,WaveformSettings settings)
    {
        // Samples are counted across channels: 44100 Hz stereo gives 88200 per second, so 10
        // seconds gives 882000.
        double totalSamplesPerSecond=(double)samplesPerSecond*channelCount;
        long waveformSampleCount=(long)(totalSamplesPerSecond*totalTime.TotalSeconds);
        int xposition=0;
        if(range.IsEmpty || !range.Overlaps(new TimeRange(TimeSpan.Zero,totalTime)))
        {
            return new WaveformInfo();
        }
        var begin=range.Begin;
        var end=range.End;
        var duration=range.Duration;
        // Example: range -2s to 8s on a 1000-pixel width has 0.2 of its length offscreen, so
        // drawing starts at x 200, begin becomes zero and duration 8 seconds.
        if(range.Begin<TimeSpan.Zero)
        {
            duration-=range.Begin.Duration();
            var iPercentOffscreen=range.Begin.Duration().TotalSeconds/range.Duration.TotalSeconds;
            xposition=(int)(size.Width*iPercentOffscreen);
            begin=TimeSpan.Zero;
        }
        // Trims a range running past the end; end is rebuilt from the possibly clipped begin.
        if(range.End>totalTime)
        {
            duration-=(range.End-totalTime);
            end=begin+duration;
        }
        var waveformRange=new TimeRange(begin,end);
        // The fraction of the whole media the visible span covers, which must lie within 0 to 1.
        float percentOfWidth=(float)(duration.TotalSeconds/totalTime.TotalSeconds);
        Guard.IsTrue(percentOfWidth.IsBetween(0.0f,1.0f),"isPercentInRange");
        long waveformSampleCountForRange=(long)(percentOfWidth*waveformSampleCount);
        // Continuing the example with 10 seconds of media: 8 of the requested 10 seconds are
        // drawn, so 800 of 1000 pixels.
        float percentOfWidthInPixels=(float)(waveformRange.Duration.TotalSeconds/range.Duration.TotalSeconds);
        float actualWaveformWidth=size.Width*percentOfWidthInPixels;
        float peakStep=settings.PeakWidth+settings.PeakGap;
        // Continuing: 0.8 of 882000 is 705600 samples over 800 pixels, 882 per pixel; with peak
        // width 2 and gap 1 that is 2646 samples per peak, 0.03 seconds.
        float totalSamplesPerPixel=waveformSampleCountForRange/actualWaveformWidth;
        float totalSamplesPerPeak=(totalSamplesPerPixel)*peakStep;
        bool autoRanging=settings.IsAutoRangingEnabled;
        // Starts at float.MaxValue when auto-ranging is on, otherwise 1.
        float autoRangeScale=autoRanging
            ?float.MaxValue
            :1;
        return new()
        {
            ChannelCount=channelCount,
            TotalTime=totalTime,
            Range=range,
            Size=size,
            Settings=settings,
            WaveformRange=waveformRange,
            XPosition=xposition,
            WaveformSampleCount=waveformSampleCountForRange,
            PixelWidth=actualWaveformWidth,
            PeakWidth=settings.PeakWidth,
            GapWidth=settings.PeakGap,
            StepSize=settings.PeakWidth+settings.PeakGap,
            TotalSamplesPerPixel=(waveformSampleCountForRange/actualWaveformWidth).ToInt32(),
            TotalSamplesPerPeak=(int)(totalSamplesPerPixel*peakStep),
            TotalSamplesPerSecond=(int)totalSamplesPerSecond,
            PeakDurationSeconds=(float)(totalSamplesPerPeak/totalSamplesPerSecond),
            AutoRanging=settings.IsAutoRangingEnabled,
            AutoRangeScale=autoRangeScale,
        };
    }
    public int ChannelCount{get;private set;}
    public TimeSpan TotalTime{get;private set;}
    public TimeRange Range{get;private set;}
    public Spatial.SizeI Size{get;private set;}
    public int XPosition{get;private set;}
    public TimeRange WaveformRange{get;private set;}
    public long WaveformSampleCount{get;private set;}
    public float PercentOfWidth{get;private set;}
    public float PixelWidth{get;private set;}
    public float PeakWidth{get;private set;}
    public float GapWidth{get;private set;}
    public float StepSize{get;private set;}
    public int TotalSamplesPerPixel{get;private set;}
    public int TotalSamplesPerPeak{get;private set;}
    public int TotalSamplesPerSecond{get;private set;}
    public float PeakDurationSeconds{get;private set;}
    public bool AutoRanging{get;private set;}
    public float AutoRangeScale{get;private set;}
}
