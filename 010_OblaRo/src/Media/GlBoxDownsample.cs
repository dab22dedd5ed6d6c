/*
 * Halves a texture on the GPU. CompileProgram builds the shader pair once. Run then draws one
 * full-screen triangle into a framebuffer sized to the destination level, and each fragment
 * averages the 2x2 block of level-0 source texels beneath it. The vertex stage reads no vertex
 * data, so Run draws with an empty vertex array.
 */
using Silk.NET.OpenGL;

namespace OblaRo.Media;

/// <summary>
/// The four-tap average that halves a level for the next one, as a fragment pass.
/// A framebuffer blit carries one sample per destination texel and so undersamples 2:1;
/// this pass averages the four source texels each destination texel covers.
/// </summary>
internal static class GlBoxDownsample
{
    /// <summary>
    /// Vertex IDs 0, 1 and 2 give (-1,-1), (3,-1) and (-1,3): one triangle that covers the whole
    /// clip square.
    /// </summary>
    private const string VertexSource = """
        void main() {
            vec2 p = vec2(gl_VertexID == 1 ? 3.0 : -1.0, gl_VertexID == 2 ? 3.0 : -1.0);
            gl_Position = vec4(p, 0.0, 1.0);
        }
        """;

    /// <summary>
    /// gl_FragCoord lies at texel centres, so truncating and doubling it gives the block's top-left
    /// source texel. For example, destination (3, 5) averages source (6..7, 10..11). texelFetch
    /// reads mip 0 exactly and ignores filtering.
    /// </summary>
    private const string FragmentSource = """
        out vec4 fragColor;
        uniform sampler2D uSource;
        void main() {
            ivec2 p = ivec2(gl_FragCoord.xy) * 2;
            fragColor = 0.25 * (texelFetch(uSource, p, 0) + texelFetch(uSource, p + ivec2(1, 0), 0)
                + texelFetch(uSource, p + ivec2(0, 1), 0) + texelFetch(uSource, p + ivec2(1, 1), 0));
        }
        """;

    public static uint CompileProgram(GL gl, bool gles)
    {
        // GLSL ES needs explicit precision qualifiers, while desktop GL gets a core-profile
        // header; the chosen header prefixes both sources.
        var version = gles ? "#version 300 es\nprecision highp float;\nprecision highp int;\nprecision highp sampler2D;\n" : "#version 330 core\n";
        var vertex = Compile(gl, ShaderType.VertexShader, version + VertexSource);
        var fragment = Compile(gl, ShaderType.FragmentShader, version + FragmentSource);
        var program = gl.CreateProgram();
        gl.AttachShader(program, vertex);
        gl.AttachShader(program, fragment);
        gl.LinkProgram(program);
        gl.GetProgram(program, ProgramPropertyARB.LinkStatus, out var linked);
        // The linked program no longer needs the shader objects, so they are released whether or
        // not linking succeeded.
        gl.DetachShader(program, vertex);
        gl.DetachShader(program, fragment);
        gl.DeleteShader(vertex);
        gl.DeleteShader(fragment);
        if (linked == 0)
        {
            var log = gl.GetProgramInfoLog(program);
            gl.DeleteProgram(program);
            throw new InvalidOperationException("Box downsample program failed to link: " + log);
        }

        return program;
    }

    public static void Run(GL gl, uint program, uint emptyVao, uint source, uint framebuffer, int width, int height)
    {
        // The caller's framebuffer, holding the destination level, stays bound after Run returns.
        // The viewport must equal the destination size so each fragment maps to one source block.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        gl.Viewport(0, 0, (uint)width, (uint)height);
        // State that could mask or discard fragments is switched off so every destination texel is
        // written.
        gl.Disable(EnableCap.DepthTest);
        gl.Disable(EnableCap.Blend);
        gl.Disable(EnableCap.CullFace);
        gl.Disable(EnableCap.ScissorTest);
        gl.Disable(EnableCap.StencilTest);
        gl.ColorMask(true, true, true, true);
        gl.UseProgram(program);
        gl.Uniform1(gl.GetUniformLocation(program, "uSource"), 0);
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, source);
        gl.BindSampler(0, 0);
        gl.BindVertexArray(emptyVao);
        gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        gl.BindVertexArray(0);
        gl.BindTexture(TextureTarget.Texture2D, 0);
        gl.UseProgram(0);
    }

    private static uint Compile(GL gl, ShaderType kind, string source)
    {
        var shader = gl.CreateShader(kind);
        gl.ShaderSource(shader, source);
        gl.CompileShader(shader);
        gl.GetShader(shader, ShaderParameterName.CompileStatus, out var compiled);
        if (compiled == 0)
        {
            var log = gl.GetShaderInfoLog(shader);
            gl.DeleteShader(shader);
            throw new InvalidOperationException($"Box downsample {kind} failed to compile: {log}");
        }

        return shader;
    }
}
