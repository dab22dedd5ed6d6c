/*
 * Averages a sequence of 8-bit frames on the GPU in exact integer steps. Accumulate adds each
 * frame's channel bytes into a 16-bit sum split across two 8-bit planes, hi and lo. When first is
 * set, it reads frame 0 from its lo input and treats hi as zero. Copy writes a frame unchanged
 * into a target, and Decode divides the sum by the frame count with rounding. All passes share
 * Prepare, Bind and Finish and draw one attribute-less full-screen triangle.
 */
using Silk.NET.OpenGL;

namespace OblaRo.Media;

/// <summary>
/// The edit loop's frame sum, as fragment passes: each new frame is added byte-wise onto a
/// running sum held as two textures, one for the sum's hi bytes and one for its lo bytes,
/// and the decode pass divides the sum by the frame count in exact integer maths.
/// </summary>
internal static class GlRefinement
{
    /// <summary>
    /// This is the same attribute-less full-screen triangle that the downsample pass uses.
    /// </summary>
    private const string VertexSource = """
        void main() {
            vec2 p = vec2(gl_VertexID == 1 ? 3.0 : -1.0, gl_VertexID == 2 ? 3.0 : -1.0);
            gl_Position = vec4(p, 0.0, 1.0);
        }
        """;

    // One draw per plane: mode 0 writes the sum's hi byte and mode 1 its lo one; mode 2
    // copies the frame itself unchanged.
    private const string AccumulateSource = """
        out vec4 fragColor;
        uniform sampler2D uPrevHi;  // unit 0: the previous sum's hi bytes
        uniform sampler2D uPrevLo;  // unit 1: its lo bytes (or frame 0 itself when uFirst = 1)
        uniform sampler2D uFrame;   // unit 2: the new frame
        uniform int uMode;          // 0 = write the sum's hi byte, 1 = its lo byte, 2 = copy uFrame
        uniform int uFirst;         // 1 = the previous sum is frame 0 alone: hi is zero
        ivec4 Bytes(sampler2D s, ivec2 p) { return ivec4(texelFetch(s, p, 0) * 255.0 + 0.5); }
        void main() {
            ivec2 p = ivec2(gl_FragCoord.xy);
            if (uMode == 2) {
                fragColor = vec4(Bytes(uFrame, p)) / 255.0;
                return;
            }
            ivec4 lo = Bytes(uPrevLo, p);
            ivec4 hi = uFirst == 1 ? ivec4(0) : Bytes(uPrevHi, p);
            ivec4 sum = hi * 256 + lo + Bytes(uFrame, p);
            ivec4 result = uMode == 0 ? sum / 256 : sum - (sum / 256) * 256;
            fragColor = vec4(result) / 255.0;
        }
        """;

    // Round-half-up in integer arithmetic.
    private const string DecodeSource = """
        out vec4 fragColor;
        uniform sampler2D uHi;     // unit 0
        uniform sampler2D uLo;     // unit 1
        uniform int uCount;        // frames in the sum
        ivec4 Bytes(sampler2D s, ivec2 p) { return ivec4(texelFetch(s, p, 0) * 255.0 + 0.5); }
        void main() {
            ivec2 p = ivec2(gl_FragCoord.xy);
            ivec4 sum = Bytes(uHi, p) * 256 + Bytes(uLo, p);
            ivec4 mean = (sum + uCount / 2) / uCount;
            fragColor = vec4(mean) / 255.0;
        }
        """;

    /// <summary>
    /// Accumulate example: lo 200, hi 1 and a frame byte of 100 give a sum of 556, written as hi 2
    /// and lo 44. Bytes are recovered by the *255 + 0.5 rounding, so the targets must store them
    /// exactly, as 8-bit channels do. The two bytes hold up to 65535, which fits 257 frames of 255.
    /// </summary>
    public static uint CompileAccumulateProgram(GL gl, bool gles) => Link(gl, gles, AccumulateSource, "refinement accumulate");

    /// <summary>
    /// Decode rounds half up: a sum of 5 over 2 frames gives (5 + 1) / 2 = 3, and 556 over 3 frames
    /// gives (556 + 1) / 3 = 185.
    /// </summary>
    public static uint CompileDecodeProgram(GL gl, bool gles) => Link(gl, gles, DecodeSource, "refinement decode");

    public static void Accumulate(
        GL gl, uint program, uint emptyVao, uint prevHi, uint prevLo, uint frame, bool first,
        uint hiFramebuffer, uint loFramebuffer, int width, int height)
    {
        // Prepare does not bind a framebuffer, because each plane below is drawn into its own
        // target.
        Prepare(gl, program, emptyVao, width, height);
        gl.Uniform1(gl.GetUniformLocation(program, "uPrevHi"), 0);
        gl.Uniform1(gl.GetUniformLocation(program, "uPrevLo"), 1);
        gl.Uniform1(gl.GetUniformLocation(program, "uFrame"), 2);
        // With first set the shader ignores the hi input, so prevHi's contents do not matter on
        // that call.
        gl.Uniform1(gl.GetUniformLocation(program, "uFirst"), first ? 1 : 0);
        // Both draws read prevHi and prevLo, so these must be textures other than those attached
        // to hiFramebuffer and loFramebuffer. Otherwise the hi draw would alter the lo draw's
        // input, and GL leaves reading a texture while rendering into it undefined.
        Bind(gl, 0, prevHi);
        Bind(gl, 1, prevLo);
        Bind(gl, 2, frame);
        var modeLocation = gl.GetUniformLocation(program, "uMode");
        // The same inputs go through two draws: mode 0 into the hi target, then mode 1 into the lo
        // target.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, hiFramebuffer);
        gl.Uniform1(modeLocation, 0);
        gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, loFramebuffer);
        gl.Uniform1(modeLocation, 1);
        gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        Finish(gl);
    }

    /// <summary>Copies <paramref name="frame"/> unchanged into <paramref name="framebuffer"/>.</summary>
    public static void Copy(GL gl, uint program, uint emptyVao, uint frame, uint framebuffer, int width, int height)
    {
        Prepare(gl, program, emptyVao, width, height);
        gl.Uniform1(gl.GetUniformLocation(program, "uFrame"), 2);
        gl.Uniform1(gl.GetUniformLocation(program, "uPrevHi"), 0);
        gl.Uniform1(gl.GetUniformLocation(program, "uPrevLo"), 1);
        // Mode 2 returns before sampling the previous planes, so units 0 and 1 are left empty; the
        // three samplers still point at separate units.
        Bind(gl, 0, 0);
        Bind(gl, 1, 0);
        Bind(gl, 2, frame);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        gl.Uniform1(gl.GetUniformLocation(program, "uMode"), 2);
        gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        Finish(gl);
    }

    public static void Decode(GL gl, uint program, uint emptyVao, uint hi, uint lo, int count, uint framebuffer, int width, int height)
    {
        Prepare(gl, program, emptyVao, width, height);
        gl.Uniform1(gl.GetUniformLocation(program, "uHi"), 0);
        gl.Uniform1(gl.GetUniformLocation(program, "uLo"), 1);
        // The count is raised to at least 1 so the shader's integer division never divides by
        // zero. The mean is right only when count equals the number of frames summed into hi and
        // lo.
        gl.Uniform1(gl.GetUniformLocation(program, "uCount"), Math.Max(count, 1));
        Bind(gl, 0, hi);
        Bind(gl, 1, lo);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        Finish(gl);
    }

    /// <summary>
    /// Sets the state every pass shares: the viewport at target size, fragment-discarding tests
    /// off, all colour channels writable, and the empty vertex array bound for the attribute-less
    /// triangle.
    /// </summary>
    private static void Prepare(GL gl, uint program, uint emptyVao, int width, int height)
    {
        gl.Viewport(0, 0, (uint)width, (uint)height);
        gl.Disable(EnableCap.DepthTest);
        gl.Disable(EnableCap.Blend);
        gl.Disable(EnableCap.CullFace);
        gl.Disable(EnableCap.ScissorTest);
        gl.Disable(EnableCap.StencilTest);
        gl.ColorMask(true, true, true, true);
        gl.UseProgram(program);
        gl.BindVertexArray(emptyVao);
    }

    private static void Bind(GL gl, int unit, uint texture)
    {
        gl.ActiveTexture(TextureUnit.Texture0 + unit);
        gl.BindTexture(TextureTarget.Texture2D, texture);
        // Unbinding any sampler object lets the texture's own parameters apply on this unit.
        gl.BindSampler((uint)unit, 0);
    }

    private static void Finish(GL gl)
    {
        // Units are cleared from 2 down so that unit 0 is the active texture unit afterwards.
        for (var unit = 2; unit >= 0; unit--)
        {
            gl.ActiveTexture(TextureUnit.Texture0 + unit);
            gl.BindTexture(TextureTarget.Texture2D, 0);
        }

        gl.BindVertexArray(0);
        gl.UseProgram(0);
    }

    private static uint Link(GL gl, bool gles, string fragmentSource, string name)
    {
        // Both programs share the vertex shader and use the same version headers as the downsample
        // pass.
        var version = gles ? "#version 300 es\nprecision highp float;\nprecision highp int;\nprecision highp sampler2D;\n" : "#version 330 core\n";
        var vertex = Compile(gl, ShaderType.VertexShader, version + VertexSource, name);
        var fragment = Compile(gl, ShaderType.FragmentShader, version + fragmentSource, name);
        var program = gl.CreateProgram();
        gl.AttachShader(program, vertex);
        gl.AttachShader(program, fragment);
        gl.LinkProgram(program);
        gl.GetProgram(program, ProgramPropertyARB.LinkStatus, out var linked);
        gl.DetachShader(program, vertex);
        gl.DetachShader(program, fragment);
        gl.DeleteShader(vertex);
        gl.DeleteShader(fragment);
        if (linked == 0)
        {
            var log = gl.GetProgramInfoLog(program);
            gl.DeleteProgram(program);
            throw new InvalidOperationException("Model " + name + " program failed to link: " + log);
        }

        return program;
    }

    private static uint Compile(GL gl, ShaderType kind, string source, string name)
    {
        var shader = gl.CreateShader(kind);
        gl.ShaderSource(shader, source);
        gl.CompileShader(shader);
        gl.GetShader(shader, ShaderParameterName.CompileStatus, out var compiled);
        if (compiled == 0)
        {
            var log = gl.GetShaderInfoLog(shader);
            gl.DeleteShader(shader);
            throw new InvalidOperationException($"Model {name} {kind} failed to compile: {log}");
        }

        return shader;
    }
}
