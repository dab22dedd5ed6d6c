/*
 * Enum of encoder backends: software or one of four hardware encoder families.
 */
using OblaRo.Media.Timelines;

namespace OblaRo.Media;

public enum FFmpegEncodeDevice {
    Software,
    AmdAmf,
    Nvenc,
    MediaFoundation,
    IntelQsv
}
