/*
 * Enums choosing the decode output format and which device, software or hardware, decodes.
 */
namespace OblaRo.Media;

public enum FFmpegDecodeOutputFormat {
    Default,
    Cuda
}

public enum FFmpegDecodeDevice {
    Software,
    Auto,
    Cuda,
    D3d11va,
    Dxva2,
    OpenCl,
    IntelQsv,
    Vulkan
}
