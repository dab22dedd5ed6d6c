/*
 * Describes one input track of a render: its type, the file it comes from, the time range taken
 * from that file, and an ordered list of visual states. CreateShown builds a layer by probing a
 * file and sizing its picture through AudiovisualEncodingParameters.GetScaledResolution.
 */
using System;
using System.Text;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Media
{
    public class AudiovisualLayer
    {
        public AudiovisualLayer(string sourcePath, TimeRange sourceRange, AudiovisualLayerType type) {
            Type = type;
            SourceRange = sourceRange;
            SourcePath = sourcePath;
        }

        public AudiovisualLayer(TimeRange sourceRange, AudiovisualLayerType type) {
            Type = type;
            SourceRange = sourceRange;
            SourcePath = null;
        }

        public IndexedList<AudiovisualLayerState> States { get; } = new();
        
        public override string ToString() {
            var sb = new StringBuilder();
            sb.AppendLine($"[{Type}: {SourceRange}; {SourcePath}]");
            foreach(var l in States) {
                sb.AppendLine($"  " + l.ToString());
            }
            return sb.ToString();
        }

        public static AudiovisualLayer CreateShown(string path, TimeRange? range, AudiovisualEncodingParameters param, IMediaContext mediaContext)
        {
            var info = mediaContext.AudiovisualProbe.GetMediaInfo(path);
            // Motion video with audio gives VideoAndAudio, and audio without motion video gives
            // AudioOnly. Everything else, including a file with neither, gives VideoOnly, so Image
            // is never chosen here.
            var type = info.HasMotionVideo() && info.HasAudio ? AudiovisualLayerType.VideoAndAudio : info.HasAudio ? AudiovisualLayerType.AudioOnly : AudiovisualLayerType.VideoOnly;
            // With no range given, the layer spans the whole file, from zero to the probed
            // duration.
            var sourceRange = range ?? new TimeRange(TimeSpan.Zero, info.Duration);
            var layer = new AudiovisualLayer(path, sourceRange, type);
            // A layer with video gets one shown state without a duration, bounded by the scaled
            // resolution. An audio-only layer gets one hidden state lasting the source range.
            if (layer.HasVideo) {
                // Resize the image to fit within the target size using the allowable aspect
                var videoSize = param.GetScaledResolution(info.VideoStream.Resolution);
                var bounds = new ExtentI(videoSize);
                layer.States.Add(AudiovisualLayerState.ShownAt(bounds));
            }
            else {
                layer.States.Add(AudiovisualLayerState.Hidden(sourceRange.Duration));
            }
            return layer;
        }

        public bool HasAudio => Type.EqualsAny(new[] { AudiovisualLayerType.AudioOnly, AudiovisualLayerType.VideoAndAudio });
        public bool HasVideo => Type.EqualsAny(new[] { AudiovisualLayerType.VideoOnly, AudiovisualLayerType.VideoAndAudio });
        public bool HasVideoOrImage => Type.EqualsAny(new[] { AudiovisualLayerType.VideoOnly, AudiovisualLayerType.VideoAndAudio, AudiovisualLayerType.Image });

        public AudiovisualLayerType Type {get;}
        public string SourcePath {get;}
        public TimeRange SourceRange {get;}
    }
}
