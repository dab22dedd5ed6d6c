/*
 * Builds the GL program that draws model meshes, choosing the desktop or GLES dialect by one flag.
 * The vertex stage can skin by a joint palette fetched from a texture, and passes world position,
 * normal, four UV sets and the vertex colour on. The fragment stage shades in linear light with
 * the environment, a camera-locked key, up to four punctual lights, clearcoat, screen-space
 * reflection and refraction, shadows and AO, then tone-maps, encodes and writes premultiplied
 * coverage. Both stages compile with one preamble and are linked; the shader objects are then
 * released. The linked handle is returned, or a failed link throws with the info log.
 */
using System;
using Silk.NET.OpenGL;

namespace OblaRo.Media;

public sealed partial class SkiaModelScene : OblaRo.Disposable, IModelScene
{
    /// <summary>
    /// Compiles and links the model program.
    /// </summary>
    internal static uint CompileProgram(GL gl, bool gles)
    {
        // One preamble is prepended to both stages, so the vertex and fragment sources share the
        // same GLSL dialect for desktop or GLES, and their matching in/out declarations link.
        var preamble = ShaderPreamble(gles);
        // Attribute locations 0 to 8 are fixed in the layout qualifiers, so the vertex setup must
        // bind these same slot numbers. aJoints and aWeights are read only when uSkinned == 1, so
        // unskinned draws may leave locations 7 and 8 unbound. A joint occupies four consecutive
        // RGBA32F texels, one matrix column each, in a texture 1024 texels wide. Joint 300 starts
        // at texel 1200, which is row 1, columns 176 to 179. Because 1024 is a multiple of four, a
        // joint's columns never straddle a row. The weights are applied as given and not
        // renormalised here, so their sum scales the skinned position. The normal is left
        // unnormalised; the fragment stage normalises it.
        var vertex = CompileShader(gl, GLEnum.VertexShader, preamble + """
            layout(location = 0) in vec3 aPos;
            layout(location = 1) in vec3 aNormal;
            layout(location = 2) in vec2 aUv0;
            layout(location = 3) in vec2 aUv1;
            layout(location = 4) in vec2 aUv2;
            layout(location = 5) in vec2 aUv3;
            layout(location = 6) in vec4 aColor;
            layout(location = 7) in vec4 aJoints;   // skinned primitives only (JOINTS_0)
            layout(location = 8) in vec4 aWeights;  // skinned primitives only (WEIGHTS_0)
            uniform mat4 uMvp;
            uniform mat4 uModel;
            uniform mat3 uNormalMat;
            uniform int uSkinned;
            uniform sampler2D uJointTex;            // 4 RGBA32F texels per joint, 1024 wide
            out vec3 vNormal;
            out vec3 vWorldPos;
            out vec2 vUv0;
            out vec2 vUv1;
            out vec2 vUv2;
            out vec2 vUv3;
            out vec4 vColor;
            mat4 jointMatrix(int j) {
                int t = j * 4;
                return mat4(
                    texelFetch(uJointTex, ivec2(t % 1024, t / 1024), 0),
                    texelFetch(uJointTex, ivec2((t + 1) % 1024, (t + 1) / 1024), 0),
                    texelFetch(uJointTex, ivec2((t + 2) % 1024, (t + 2) / 1024), 0),
                    texelFetch(uJointTex, ivec2((t + 3) % 1024, (t + 3) / 1024), 0));
            }
            void main() {
                vec4 pos = vec4(aPos, 1.0);
                vec3 nrm = aNormal;
                if (uSkinned == 1) {
                    // linear blend skinning in mesh-local space; the palette already cancels
                    // the mesh node's transform, so uModel/uMvp apply as for any draw
                    mat4 skin = aWeights.x * jointMatrix(int(aJoints.x))
                              + aWeights.y * jointMatrix(int(aJoints.y))
                              + aWeights.z * jointMatrix(int(aJoints.z))
                              + aWeights.w * jointMatrix(int(aJoints.w));
                    pos = skin * pos;
                    nrm = mat3(skin) * nrm;
                }
                vNormal = uNormalMat * nrm;
                vWorldPos = (uModel * pos).xyz;
                vUv0 = aUv0;
                vUv1 = aUv1;
                vUv2 = aUv2;
                vUv3 = aUv3;
                vColor = aColor;
                gl_Position = uMvp * pos;
            }
            """);

        // The fragment stage works in a fixed order. It builds the normal (geometric, flipped for
        // back faces, then optionally normal-mapped), then base colour and coverage, then the
        // alpha-mode cut. After that come metal and roughness, AO, F0 and F90, the environment and
        // SSR reflection, shadows, the key and punctual lights, clearcoat and emissive. Some
        // uniforms end it early: mode 4 writes unlit glow, uDepthOnly returns after the discards,
        // and uSsao or uShadow equal to 2 writes grey debug output. Mode 3 with transmission above
        // zero leaves through the glass path. Example: a MicroShadow with ao 0.5 and n·l 0.8 gives
        // aperture 0.5, clamp 0.3, result 0.09.
        var fragment = CompileShader(gl, GLEnum.FragmentShader, preamble + """
            in vec3 vNormal;
            in vec3 vWorldPos;
            in vec2 vUv0;
            in vec2 vUv1;
            in vec2 vUv2;
            in vec2 vUv3;
            in vec4 vColor;
            uniform vec4 uBaseColor;
            uniform sampler2D uBaseColorTex;   // SRGB8_ALPHA8: decoded to linear by the sampler
            uniform sampler2D uMrTex;
            uniform sampler2D uEmissiveTex;    // SRGB8_ALPHA8
            uniform samplerCube uEnvMap;       // GGX-prefiltered RGBA16F chain, level = roughness * 5
            uniform samplerCube uEnvIrradiance; // Lambertian irradiance / pi, RGBA16F
            uniform sampler2D uBrdfLut;        // split-sum scale/bias over (n.v, roughness)
            uniform int uHasTexture;
            uniform int uHasMrTexture;
            uniform int uHasEmissiveTex;
            uniform int uBaseUvSet;
            uniform int uMrUvSet;
            uniform int uEmissiveUvSet;
            uniform mat3 uBaseUvT;       // KHR_texture_transform, identity when absent
            uniform mat3 uMrUvT;
            uniform mat3 uEmissiveUvT;
            uniform float uClearcoat;    // KHR_materials_clearcoat factor, 0 = no coat
            uniform float uClearcoatRoughness;
            uniform sampler2D uCcTex;    // R channel scales the factor per texel
            uniform int uHasCcTexture;
            uniform int uCcUvSet;
            uniform mat3 uCcUvT;
            uniform int uHasOcclusion;   // ORM packing: MR texture's R = baked AO
            uniform sampler2D uNormalTex;
            uniform int uHasNormalTex;
            uniform int uNormalUvSet;
            uniform mat3 uNormalUvT;
            uniform float uNormalScale;
            uniform int uHasF0Override;  // spec-gloss: F0 is the authored specular color
            uniform vec3 uF0Override;
            uniform sampler2D uSgTex;    // spec-gloss texture (SRGB8_ALPHA8): RGB = specular, A = glossiness (linear)
            uniform int uHasSgTex;
            uniform int uSgUvSet;
            uniform mat3 uSgUvT;
            uniform float uSgGlossiness;
            uniform float uTransmission; // KHR_materials_transmission factor, 0 = none
            uniform sampler2D uTransmissionTex; // R channel scales the factor per texel
            uniform int uHasTransmissionTex;
            uniform int uTransmissionUvSet;
            uniform mat3 uTransmissionUvT;
            uniform float uSpecularFactor;     // KHR_materials_specular: dielectric F0 scale (1 = none)
            uniform vec3 uSpecularColor;       // dielectric F0 tint (white = none)
            uniform sampler2D uSpecularTex;    // A channel scales the factor per texel
            uniform int uHasSpecularTex;
            uniform int uSpecularUvSet;
            uniform mat3 uSpecularUvT;
            uniform sampler2D uSpecularColorTex; // RGB tints the color per texel
            uniform int uHasSpecularColorTex;
            uniform int uSpecularColorUvSet;
            uniform mat3 uSpecularColorUvT;
            uniform float uIor;
            uniform float uThickness;    // glass thickness in world units (the slab displacement)
            uniform sampler2D uSceneTex; // opaque-scene copy for screen-space refraction (sRGB-encoded output)
            uniform mat4 uView;          // world→view (the refraction offset, the reflection march)
            uniform mat4 uProj;          // view→clip (the march projects its steps)
            uniform vec2 uNearFar;       // the projection's near and far (depth linearisation)
            uniform sampler2D uDepthTex; // the opaque pass's depth, blitted (reflections)
            uniform int uHasDepth;       // 1 when uDepthTex holds this render's opaque depth
            uniform int uSsr;            // 1 = this draw marches screen-space reflections
            uniform int uSsao;           // 1 = multiply the screen-space AO buffer in, 2 = show it (debug)
            uniform sampler2D uAoTex;    // the blurred AO at half the FBO, bilinear
            uniform vec2 uAoScale;       // 1 / FBO size: gl_FragCoord → AO texture coordinate
            uniform vec2 uViewport;      // the RENDER size in FBO pixels — what NDC spans. The depth and
                                         // scene copies are the whole (snapped) allocation, so pixel →
                                         // texture coordinate divides by their size, but NDC → pixel
                                         // multiplies by THIS (the "ghost badge" regression, 2026-10-21)
            uniform int uDepthOnly;      // 1 = a depth-only pass (AO pre-pass, shadow map): return after the discards
            uniform int uFrame;          // the settle frame: rotates the dither seeds so they converge too
            uniform int uShadow;         // 1 = shadow the key's terms by the map, 2 = show the factor (debug)
            uniform sampler2DShadow uShadowMap;  // the key-light depth map, compare-to-ref, linear (2×2 PCF)
            uniform mat4 uLightVp;       // world → the light's clip space
            uniform float uShadowTexel;  // one map texel in world units
            uniform float uShadowBias;   // one texel of world depth in the map's [0, 1] units
            uniform int uGlassPass;      // transmissive draws: 1 = the erase pass (dst *= 1 − cover), 2 = the add pass; 0 = single blend
            uniform int uAlphaMode;      // 0 = opaque, 1 = mask, 2 = blend (ModelAlphaMode)
            uniform float uAlphaCutoff;
            uniform float uMetallic;
            uniform float uRoughness;
            uniform vec3 uEmissive;
            uniform vec3 uLightDir;      // the camera-locked key (KeyLightDirection)
            uniform vec3 uEyePos;
            uniform int uLightCount;     // KHR_lights_punctual, up to 4
            uniform vec3 uLightColor[4]; // color * intensity (physical units; Reinhard below)
            uniform vec4 uLightPosType[4]; // xyz position, w: 0 directional, 1 point, 2 spot
            uniform vec3 uLightDirW[4];
            uniform vec4 uLightSpot[4];  // x cos(inner), y cos(outer), z range (0 = unbounded)
            out vec4 fragColor;

            const float PI = 3.14159265;
            // the prefiltered chain's last level: textureLod(uEnvMap, r, roughness * kSpecularLevels)
            const float kSpecularLevels = 5.0;
            // the camera-locked KEY light's radiance, in irradiance units (the environment's
            // median irradiance is exposed to 0.5). It sits 45° up and 35° right of the view
            // (KeyLightDirection), so a camera-facing surface sees n·l ≈ 0.58 and lands at
            // ≈ 0.82 — where the on-axis 0.35 headlight put it (0.85) — while a surface
            // turned 60° from the key gets the irradiance alone: the brightness textured
            // models were tuned at is kept and the key's energy is spent on shading across
            // the form. The irradiance is the fill
            const float kFill = 0.55;
            // a point-like light on a near-mirror peaks at D ≈ 1/(π α²) — a one-pixel
            // blinding dot. The fill's lobe is widened to a soft source (Karis) — a broad
            // softbox, not a lamp: at 0.3 it drew a crisp hot spot on every lace of the
            // Wojtyła boots (2026-10-20); punctual lights get a smaller floor
            const float kFillRoughnessFloor = 0.6;
            const float kPunctualRoughnessFloor = 0.1;
            // how much of a dielectric's environment reflection roughness takes away (see the
            // MATTE DIELECTRICS note at the reflection sample)
            const float kMatteDielectric = 1.0;

            vec2 Uv(int set, mat3 t) {
                vec2 uv = set == 1 ? vUv1 : set == 2 ? vUv2 : set == 3 ? vUv3 : vUv0;
                return (t * vec3(uv, 1.0)).xy;
            }

            // 4x4 Bayer threshold matrix for hashed transparency
            float Bayer(vec2 p) {
                const int m[16] = int[16](0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5);
                ivec2 ip = ivec2(mod(p, 4.0));
                return (float(m[ip.y * 4 + ip.x]) + 0.5) / 16.0;
            }

            // the per-pixel dither advanced per settle frame by the golden ratio, so the
            // sixteen frames' thresholds spread evenly and the accumulation converges
            // (frame 0 is the plain Bayer pattern)
            float Dither(vec2 p) {
                return fract(Bayer(p) + float(uFrame) * 0.61803398875);
            }

            // the output transfer: textures decode by their GL format, only the scene copy
            // (our own encoded output) is decoded in the shader
            vec3 Encode(vec3 linear) {
                return pow(max(linear, vec3(0.0)), vec3(1.0 / 2.2));
            }
            vec3 Decode(vec3 encoded) {
                return pow(max(encoded, vec3(0.0)), vec3(2.2));
            }

            // Khronos PBR Neutral (2024) without its 0.04 black-level offset: the identity
            // up to 0.8, then a hue-preserving compression of the peak channel with a mild
            // desaturation toward white only for peaks well above 1. Chosen over ACES
            // because ACES's mid-tone compression and highlight desaturation washed base
            // colours and emissive toward pastel (the reverted 2026-07 attempt); below the
            // knee a textured albedo passes through exactly.
            vec3 ToneMap(vec3 color) {
                const float startCompression = 0.8;
                const float desaturation = 0.15;
                float peak = max(color.r, max(color.g, color.b));
                if (peak < startCompression) {
                    return color;
                }
                const float d = 1.0 - startCompression;
                float newPeak = 1.0 - d * d / (peak + d - startCompression);
                color *= newPeak / peak;
                float g = 1.0 - 1.0 / (desaturation * (peak - newPeak) + 1.0);
                return mix(color, vec3(newPeak), g);
            }

            // baked AO as a MICRO-SHADOW on the direct lights (the aperture trick: the AO
            // value is read as the cone of unoccluded directions above the point, and a
            // light outside that cone is shadowed). Identity at ao = 1 — aperture 2, the
            // clamp saturates for every n·l — so a model without an occlusion texture is
            // untouched; with one, the crevices the AO darkens under the sky also stop
            // catching the key, which is what makes them read as depth rather than dirt
            // the key's shadow from the map: the receiver pushed along its geometric normal by
            // up to one map texel (ModelShadowMap.NormalOffset — nothing head-on, a texel at
            // grazing, so a contact peter-pans by at most a texel), projected into the light's
            // clip space, compared with a slope-scaled bias (one texel of depth head-on,
            // three at grazing, ModelShadowMap.SlopeScaledBias) at four Poisson taps 1.5
            // texels out, rotated per fragment by the Bayer pattern, each a hardware 2×2
            // PCF; outside the map or beyond its far plane the key is unshadowed. The result
            // leaves kShadowFloor of the key in full shadow (ModelShadowMap.ShadowFloor)
            const float kShadowFloor = 0.2;
            const float kPenumbraTexels = 1.5;
            float KeyShadow(vec3 nGeom, float ndotlGeom) {
                vec3 receiver = vWorldPos + nGeom * (uShadowTexel * (1.0 - ndotlGeom));
                vec4 lc = uLightVp * vec4(receiver, 1.0);
                vec3 s = lc.xyz / lc.w * 0.5 + 0.5;
                if (s.x < 0.0 || s.x > 1.0 || s.y < 0.0 || s.y > 1.0 || s.z > 1.0) {
                    return 1.0;
                }
                float bias = uShadowBias * (1.0 + 2.0 * (1.0 - ndotlGeom));
                float angle = Dither(gl_FragCoord.xy) * 6.2831853;
                vec2 rot = vec2(cos(angle), sin(angle));
                vec2 texel = kPenumbraTexels / vec2(textureSize(uShadowMap, 0));
                const vec2 taps[4] = vec2[4](vec2(-0.94, -0.40), vec2(0.95, -0.77), vec2(-0.09, 0.93), vec2(0.34, 0.29));
                float lit = 0.0;
                for (int i = 0; i < 4; i++) {
                    vec2 t = vec2(taps[i].x * rot.x - taps[i].y * rot.y, taps[i].x * rot.y + taps[i].y * rot.x) * texel;
                    lit += texture(uShadowMap, vec3(s.xy + t, s.z - bias));
                }
                return mix(kShadowFloor, 1.0, lit * 0.25);
            }

            float MicroShadow(float ao, float ndotl) {
                float aperture = 2.0 * ao * ao;
                float shadow = clamp(abs(ndotl) + aperture - 1.0, 0.0, 1.0);
                return shadow * shadow;
            }

            float D_GGX(float ndoth, float a2) {
                float f = ndoth * ndoth * (a2 - 1.0) + 1.0;
                return a2 / (PI * f * f);
            }
            float V_SmithGGXCorrelated(float ndotv, float ndotl, float a2) {
                float gv = ndotl * sqrt(ndotv * ndotv * (1.0 - a2) + a2);
                float gl = ndotv * sqrt(ndotl * ndotl * (1.0 - a2) + a2);
                return 0.5 / max(gv + gl, 1e-5);
            }
            // the GGX specular BRDF × n·l for a directional light of unit radiance
            vec3 SpecularLobe(vec3 f0, float roughness, vec3 n, vec3 v, vec3 l, float ndotv) {
                vec3 h = normalize(l + v);
                float ndotl = max(dot(n, l), 0.0);
                float ndoth = max(dot(n, h), 0.0);
                float vdoth = max(dot(v, h), 0.0);
                float a = roughness * roughness;
                float a2 = a * a;
                vec3 fresnel = f0 + (vec3(1.0) - f0) * pow(1.0 - vdoth, 5.0);
                return D_GGX(ndoth, a2) * V_SmithGGXCorrelated(ndotv, ndotl, a2) * fresnel * ndotl;
            }

            // the stored window depth back to a positive view-space distance: the projection
            // is CreatePerspectiveGl (clip.z = P33·z + P43, clip.w = −z) with the default
            // depth range, so zNdc = 2d − 1 and distance = P43 / (zNdc + P33)
            float LinearDepth(float d) {
                float n = uNearFar.x;
                float f = uNearFar.y;
                float zNdc = 2.0 * d - 1.0;
                return (2.0 * f * n / (n - f)) / (zNdc + (f + n) / (n - f));
            }

            // SCREEN-SPACE REFLECTION march: the
            // reflected ray in view space, its end clipped to the near plane, both ends
            // projected; the segment is walked in FBO pixels with a geometric stride that is
            // dense at contact and reaches across the frame in kSsrSteps, the depth along
            // it perspective-correct (1/w interpolates linearly), compared against the
            // linearised stored depth with a thickness that is relative and stride-adaptive
            // (a coarse far step cannot tunnel a thin pillar), then bisected. Returns the hit
            // weight — facing (rays heading toward the camera plane fade), the hit's distance
            // to the frame edge, and the step budget (the far reflection softens out instead
            // of cutting off) — or 0 for a miss, with the hit's copy coordinate and its
            // distance in pixels for the blur cone. The Bayer jitter is deterministic, and
            // the 2× supersample's downsample averages it 4:1.
            const int kSsrSteps = 32;
            float MarchSsr(vec3 originWorld, vec3 dirWorld, out vec2 hitUv, out float hitPixels) {
                hitUv = vec2(0.0);
                hitPixels = 0.0;
                vec3 p0 = (uView * vec4(originWorld, 1.0)).xyz;
                vec3 d = normalize(mat3(uView) * dirWorld);
                float facing = 1.0 - smoothstep(0.0, 0.3, d.z);
                if (facing <= 0.0) {
                    return 0.0;
                }
                float near = uNearFar.x;
                float maxDist = uNearFar.y;
                if (d.z > 0.0 && p0.z + d.z * maxDist > -near) {
                    maxDist = (-near - p0.z) / d.z;
                }
                vec3 p1 = p0 + d * maxDist;
                vec4 c0 = uProj * vec4(p0, 1.0);
                vec4 c1 = uProj * vec4(p1, 1.0);
                // NDC spans the VIEWPORT (the exact render at the allocation's origin), the
                // fetches address the allocation-size copies: the march runs in FBO pixels,
                // which both agree on
                vec2 size = vec2(textureSize(uDepthTex, 0));
                vec2 h0 = (c0.xy / c0.w * 0.5 + 0.5) * uViewport;
                vec2 h1 = (c1.xy / c1.w * 0.5 + 0.5) * uViewport;
                float k0 = 1.0 / c0.w;
                float k1 = 1.0 / c1.w;
                float len = max(length(h1 - h0), 1e-3);
                float s0 = 4.0 * (0.5 + Dither(gl_FragCoord.xy));
                const float growth = 1.15;
                float prevT = 0.0;
                float prevRay = c0.w;
                for (int i = 1; i <= kSsrSteps; i++) {
                    float s = s0 * (pow(growth, float(i)) - 1.0) / (growth - 1.0);
                    if (s > len) {
                        return 0.0;
                    }
                    float t = s / len;
                    vec2 px = mix(h0, h1, t);
                    if (px.x < 0.0 || px.y < 0.0 || px.x >= uViewport.x || px.y >= uViewport.y) {
                        return 0.0;  // off the RENDER, not merely off the allocation
                    }
                    float rayDepth = 1.0 / mix(k0, k1, t);
                    float sceneDepth = LinearDepth(texelFetch(uDepthTex, ivec2(px), 0).r);
                    float thickness = max(0.03 * sceneDepth, abs(rayDepth - prevRay));
                    if (sceneDepth < uNearFar.y * 0.999 && rayDepth > sceneDepth * 1.002 && rayDepth < sceneDepth + thickness) {
                        float lo = prevT;
                        float hi = t;
                        for (int b = 0; b < 5; b++) {
                            float mid = 0.5 * (lo + hi);
                            float midRay = 1.0 / mix(k0, k1, mid);
                            float midScene = LinearDepth(texelFetch(uDepthTex, ivec2(mix(h0, h1, mid)), 0).r);
                            if (midRay > midScene * 1.002) {
                                hi = mid;
                            } else {
                                lo = mid;
                            }
                        }
                        vec2 hitPx = mix(h0, h1, hi);
                        hitUv = hitPx / size;                 // the scene copy's coordinate
                        hitPixels = hi * len;
                        vec2 ndc = hitPx / uViewport * 2.0 - 1.0;  // the edge fade is the render's edge
                        float edge = 1.0 - smoothstep(0.8, 1.0, max(abs(ndc.x), abs(ndc.y)));
                        float budget = 1.0 - pow(float(i) / float(kSsrSteps), 2.0);
                        return facing * edge * budget;
                    }
                    prevT = t;
                    prevRay = rayDepth;
                }
                return 0.0;
            }

            // the scene copy at a hit: un-premultiplied (it is premultiplied over the
            // transparent backdrop — a mip-blurred silhouette would otherwise halo dark),
            // decoded, blurred by the lobe's CONE (radius = distance × α, α = roughness²)
            // rather than by roughness alone — sharp at the tyre contact, soft further away
            vec4 SsrSample(vec2 uv, float pixels, float alpha) {
                float mip = clamp(log2(max(pixels * alpha, 1.0)), 0.0, 6.0);
                vec4 c = textureLod(uSceneTex, uv, mip);
                return vec4(Decode(c.rgb / max(c.a, 1e-3)), c.a);
            }

            // LINEAR-LIGHT shading (since 2026-10-19):
            // sRGB textures are declared by GL format and decode in the sampler, glTF
            // factors and vertex colours arrive linear, the environment is an HDR
            // prefiltered chain, and the composed colour is tone-mapped (PBR Neutral) and
            // sRGB-encoded here before the premultiply. Unlit terms with factor 1 round-trip
            // to their authored bytes. The earlier gamma-space pipeline reflected a metal's
            // sRGB-encoded base colour and added un-tone-mapped highlights: a champagne
            // metallic car rendered as a polished gold brick.
            void main() {
                vec3 nGeom = normalize(vNormal);
                if (!gl_FrontFacing) {
                    nGeom = -nGeom;
                }
                vec3 n = nGeom;

                // normal mapping via the screen-space cotangent frame (Schüler): derives
                // the tangent basis from position/UV derivatives, so models WITHOUT vertex
                // TANGENT data still get their surface detail (groove rings, paper grain,
                // brushed metal — most of what separates "cartoonish" from photographic)
                if (uHasNormalTex == 1) {
                    vec2 nUv = Uv(uNormalUvSet, uNormalUvT);
                    vec3 nt = texture(uNormalTex, nUv).xyz * 2.0 - 1.0;
                    nt.xy *= uNormalScale;
                    vec3 dp1 = dFdx(vWorldPos);
                    vec3 dp2 = dFdy(vWorldPos);
                    vec2 duv1 = dFdx(nUv);
                    vec2 duv2 = dFdy(nUv);
                    vec3 dp2perp = cross(dp2, n);
                    vec3 dp1perp = cross(n, dp1);
                    vec3 tangent = dp2perp * duv1.x + dp1perp * duv2.x;
                    vec3 bitangent = dp2perp * duv1.y + dp1perp * duv2.y;
                    float invmax = inversesqrt(max(dot(tangent, tangent), dot(bitangent, bitangent)));
                    if (invmax < 1e30) {  // degenerate UV derivatives keep the geometric normal
                        n = normalize(mat3(tangent * invmax, bitangent * invmax, n) * nt);
                    }
                }
                // spec: base color = factor × texture × COLOR_0 vertex color (untextured
                // vertex-painted exports carry ALL their color in COLOR_0; absent = 1).
                // All linear: factors and COLOR_0 are linear per spec, the texture decodes
                // through its SRGB8_ALPHA8 format
                vec4 base = uBaseColor * vColor;
                // the texture's own alpha says whether the surface EXISTS at this texel (an
                // atlas's empty, alpha-0 texels are "no material here"); the factor's alpha
                // is the authored fallback opacity — the glass path tells them apart
                float textureAlpha = 1.0;
                if (uHasTexture == 1) {
                    vec4 texel = texture(uBaseColorTex, Uv(uBaseUvSet, uBaseUvT));
                    base *= texel;
                    textureAlpha = texel.a;
                }
                if (uAlphaMode == 4) {
                    // additive glow card: UNLIT — the blend is One/One, so black texels add
                    // nothing and bright texels add light; zero alpha keeps dst coverage
                    fragColor = vec4(Encode(base.rgb), 0.0);
                    return;
                }
                float a = base.a;
                if (uAlphaMode == 0) {
                    a = 1.0;                 // spec: OPAQUE ignores alpha
                } else if (uAlphaMode == 1) {
                    if (a < uAlphaCutoff) {  // spec: MASK is a hard cut
                        discard;
                    }
                    a = 1.0;
                } else if (uAlphaMode == 2) {
                    // texture-alpha BLEND → HASHED transparency: Bayer-dithered discard in
                    // the depth-written pass. Order-independent and depth-correct by
                    // construction; the supersampled FBO's downsample averages the stipple.
                    if (a <= Dither(gl_FragCoord.xy)) {
                        discard;
                    }
                    a = 1.0;
                }
                // uAlphaMode == 3 (real glass): a passes through to the sorted blend pass

                // the depth-only pre-pass ends here: the discards above decide the depth,
                // the colour write is masked off
                if (uDepthOnly == 1) {
                    fragColor = vec4(0.0);
                    return;
                }

                float metallic = uMetallic;
                float roughness = uRoughness;
                float ao = 1.0;
                if (uHasMrTexture == 1) {
                    vec3 mr = texture(uMrTex, Uv(uMrUvSet, uMrUvT)).rgb; // G = roughness, B = metallic
                    roughness *= mr.g;
                    metallic *= mr.b;
                    if (uHasOcclusion == 1) {
                        ao = mr.r;  // spec: occlusion attenuates INDIRECT light only
                    }
                }
                // screen-space AO, folded into the same `ao` so it reaches everything the
                // baked map reaches (the indirect terms, the clearcoat and the direct lights
                // through MicroShadow) and nothing it does not (emissive). MIN, not the
                // product: both estimate the same quantity — how much of the hemisphere the
                // point sees — at two scales, and on a baked map of the same geometry the
                // crevices coincide, so a product would darken them twice; the minimum takes
                // the stronger estimate without compounding, and where only one sees an
                // occluder it alone applies
                if (uSsao > 0) {
                    float ssao = texture(uAoTex, gl_FragCoord.xy * uAoScale).r;
                    if (uSsao == 2) {
                        fragColor = vec4(vec3(ssao), 1.0);  // the debug view: the blurred buffer as grey
                        return;
                    }
                    ao = min(ao, ssao);
                }
                // spec-gloss PER-TEXEL data: the factors alone paint whole-surface sheen (a
                // white specular factor mirrors SKIN); the texels are what vary it — soft
                // skin, glossy trim, patterned cloth
                vec3 sgSpecular = vec3(1.0);
                if (uHasSgTex == 1) {
                    vec4 sg = texture(uSgTex, Uv(uSgUvSet, uSgUvT));
                    sgSpecular = sg.rgb;
                    roughness = 1.0 - uSgGlossiness * sg.a;
                }
                roughness = clamp(roughness, 0.04, 1.0);

                vec3 v = normalize(uEyePos - vWorldPos);
                vec3 r = reflect(-v, n);
                float ndotv = max(dot(n, v), 1e-4);
                float ndotl = max(dot(n, uLightDir), 0.0);

                // metals tint their reflection with the base color; dielectrics reflect ~4%;
                // spec-gloss materials carry their authored specular color as F0 — DAMPED by
                // roughness (SG fabrics author high specular that their microfacet spread is
                // supposed to diffuse; without the damp fleece reads as gloss)
                // KHR_materials_specular scales the DIELECTRIC lobe only: F0 becomes
                // min(0.04 × specularColor, 1) × specularFactor and the grazing (F90)
                // reflectance scales by specularFactor; metals keep their base-color F0
                // (mix by metallic) and the spec-gloss override is untouched. A badge
                // authored at 0.43 reflected the environment at the full 4 % without it
                float specularFactor = uSpecularFactor;
                vec3 specularColor = uSpecularColor;
                if (uHasSpecularTex == 1) {
                    specularFactor *= texture(uSpecularTex, Uv(uSpecularUvSet, uSpecularUvT)).a;
                }
                if (uHasSpecularColorTex == 1) {
                    specularColor *= texture(uSpecularColorTex, Uv(uSpecularColorUvSet, uSpecularColorUvT)).rgb;
                }
                vec3 dielectricF0 = min(vec3(0.04) * specularColor, vec3(1.0)) * specularFactor;
                vec3 f0 = uHasF0Override == 1
                    ? uF0Override * sgSpecular * (1.0 - 0.7 * roughness)
                    : mix(dielectricF0, base.rgb, metallic);
                // the grazing (F90) reflectance: 1, scaled by specularFactor for dielectrics
                vec3 f90 = uHasF0Override == 1 ? vec3(1.0) : max(vec3(mix(specularFactor, 1.0, metallic)), f0);

                // split-sum: the prefiltered environment at this roughness times the BRDF's
                // directional albedo F0·A + F90·B, with Fdez-Agüera's single-line multi-scatter
                // compensation (single-scatter GGX loses 10-15% at mid roughness — a
                // champagne metal would brown without it)
                vec2 ab = texture(uBrdfLut, vec2(ndotv, roughness)).rg;
                // ROUGH FRESNEL: the grazing tail reaches f90 only on a smooth surface. On a
                // rough one the light that Schlick sends into the rim is lost to shadowing,
                // masking and interreflection instead, so the tail is capped at 1 − roughness
                // (never below f0) — the rough-Fresnel form of Lagarde and Karis. Without
                // it a matte leather's creases, whose normals graze the eye and whose
                // reflection sweeps up to the sky, rendered as wet white streaks
                // (the Wojtyła boots under Nature, 2026-10-20)
                vec3 f90Env = min(f90, max(vec3(1.0 - roughness), f0));
                vec3 specularAlbedo = f0 * ab.x + f90Env * ab.y;
                vec3 energy = vec3(1.0) + f0 * (1.0 / max(ab.x + ab.y, 1e-4) - 1.0);
                vec3 reflection = textureLod(uEnvMap, r, roughness * kSpecularLevels).rgb;
                // MATTE DIELECTRICS: the environment reflection of a non-metal, non-glass
                // surface fades with roughness, × (1 − roughness). Single-scatter GGX at a
                // fixed 4 % F0 keeps a rough dielectric's reflection as bright as a smooth
                // one's, only blurrier, and under an HDR sky that is a sheen equal to or
                // above a dark surface's own diffuse: worn leather read as wet (the
                // Wojtyła boots under Nature, 2026-10-20). Real rough dielectrics are
                // matte — multi-scale roughness, interreflection and the occlusion no
                // scan carries all scatter that light — and the 4.x renderer the owner
                // compares against damped its reflection by (1 − 0.5 roughness). Metals
                // keep theirs (the environment IS their colour), transmissive glass keeps
                // its sheen (a rough lens still reflects), the clearcoat has its own sample
                // below, and a screen-space hit mixes in after this, undamped
                float matte = (1.0 - metallic) * (uTransmission > 0.0 ? 0.0 : 1.0);
                reflection *= 1.0 - kMatteDielectric * roughness * matte;
                vec3 irradiance = texture(uEnvIrradiance, n).rgb;

                // screen-space reflection of the opaque scene, where the march hits: one
                // march per fragment, on the coat's ray when there is a coat (the sharp
                // reflector), both lobes sampling its hit at their own blur. The mix only
                // runs on a hit, so a miss leaves the pixel bit-identical to the main pass
                float ssrWeight = 0.0;
                vec2 ssrUv = vec2(0.0);
                float ssrPixels = 0.0;
                if (uSsr == 1 && (roughness < 0.5 || uClearcoat > 0.0)) {
                    vec3 ray = uClearcoat > 0.0 ? reflect(-v, nGeom) : r;
                    ssrWeight = MarchSsr(vWorldPos, ray, ssrUv, ssrPixels);
                    if (ssrWeight > 0.0) {
                        vec4 hit = SsrSample(ssrUv, ssrPixels, roughness * roughness);
                        reflection = mix(reflection, hit.rgb, ssrWeight * hit.a);
                    }
                }

                // baked AO shadows the indirect terms (crevices, eye sockets, tooth gaps),
                // and the direct lights through the micro-shadow below (spec says indirect
                // only; the micro-shadow is the deliberate step past it, "Light and shadow")
                reflection *= ao;
                irradiance *= ao;
                float keyShadow = MicroShadow(ao, ndotl);
                // the key-light shadow map, on the key's diffuse and lobe only (product with
                // the micro-shadow); never the irradiance, the punctual lights or emissive
                if (uShadow > 0) {
                    float mapShadow = KeyShadow(nGeom, max(dot(nGeom, uLightDir), 0.0));
                    if (uShadow == 2) {
                        fragColor = vec4(vec3(mapShadow), 1.0);  // the debug view
                        return;
                    }
                    keyShadow *= mapShadow;
                }

                // the camera-locked key light is a diffuse term for everyone (form reads
                // from any orbit under a dark-ground panorama) and a soft specular lobe for
                // DIELECTRICS only: the environment carries every metal and coat highlight,
                // and a camera-following smudge on a mirror is the hot spot this replaced.
                // Its radiance is π·kFill so the lobe scales with the diffuse term
                vec3 fillSpec = SpecularLobe(f0, max(roughness, kFillRoughnessFloor), n, v, uLightDir, ndotv)
                    * (PI * kFill) * (1.0 - metallic) * keyShadow;

                // punctual lights: physical intensities vary wildly across exporters, so each
                // light's radiance is Reinhard-tone-mapped before it contributes
                vec3 punctualDiffuse = vec3(0.0);
                vec3 punctualSpec = vec3(0.0);
                for (int i = 0; i < uLightCount; i++) {
                    vec3 l;
                    float att = 1.0;
                    if (uLightPosType[i].w < 0.5) {
                        l = -uLightDirW[i];
                    } else {
                        vec3 toLight = uLightPosType[i].xyz - vWorldPos;
                        float d = length(toLight);
                        l = toLight / max(d, 1e-4);
                        att = 1.0 / max(d * d, 1e-4);
                        if (uLightSpot[i].z > 0.0) {
                            att *= clamp(1.0 - pow(d / uLightSpot[i].z, 4.0), 0.0, 1.0);
                        }
                        if (uLightPosType[i].w > 1.5) {
                            att *= smoothstep(uLightSpot[i].y, uLightSpot[i].x, dot(-l, uLightDirW[i]));
                        }
                    }
                    vec3 radiance = uLightColor[i] * att;
                    radiance = radiance / (vec3(1.0) + radiance);
                    float lightNdotl = max(dot(n, l), 0.0);
                    radiance *= MicroShadow(ao, lightNdotl);
                    punctualDiffuse += radiance * lightNdotl;
                    punctualSpec += SpecularLobe(f0, max(roughness, kPunctualRoughnessFloor), n, v, l, ndotv) * PI * radiance;
                }

                // diffuse: albedo × (irradiance + key + punctual), minus the energy the
                // specular layer reflects
                vec3 albedo = base.rgb * (1.0 - metallic);
                vec3 diffuse = albedo * (vec3(1.0) - specularAlbedo) * (irradiance + kFill * ndotl * keyShadow + punctualDiffuse);
                vec3 spec = reflection * specularAlbedo * energy + fillSpec + punctualSpec;

                // KHR_materials_clearcoat: a glossy lacquer LAYER over the base (car paint,
                // glass) at IOR 1.5 (F0 = 0.04) with its own roughness, on the GEOMETRIC
                // normal (a coat without its own normal texture is not perturbed by the
                // base's normal map, per the extension). The base dims by the energy the
                // coat reflects (layering, not addition). No key-light term: the HDR
                // environment carries the coat's highlight
                if (uClearcoat > 0.0) {
                    float coat = uClearcoat;
                    if (uHasCcTexture == 1) {
                        coat *= texture(uCcTex, Uv(uCcUvSet, uCcUvT)).r;
                    }
                    float coatRoughness = clamp(uClearcoatRoughness, 0.04, 1.0);
                    float ndotvCoat = max(dot(nGeom, v), 1e-4);
                    vec3 rCoat = reflect(-v, nGeom);
                    float coatFresnel = 0.04 + 0.96 * pow(1.0 - ndotvCoat, 5.0);
                    vec2 abCoat = texture(uBrdfLut, vec2(ndotvCoat, coatRoughness)).rg;
                    float coatSpecular = 0.04 * abCoat.x + abCoat.y;
                    vec3 coatReflection = textureLod(uEnvMap, rCoat, coatRoughness * kSpecularLevels).rgb;
                    if (ssrWeight > 0.0) {
                        vec4 hit = SsrSample(ssrUv, ssrPixels, coatRoughness * coatRoughness);
                        coatReflection = mix(coatReflection, hit.rgb, ssrWeight * hit.a);
                    }
                    coatReflection *= ao;
                    float coatWeight = coat * coatFresnel;
                    diffuse *= 1.0 - coatWeight;
                    spec = spec * (1.0 - coatWeight) + coatReflection * coatSpecular * coat;
                }

                // emissive is UNLIT — added after the tone map at its authored colour (KHR
                // emissive_strength folded into the factor at load). The clamp scales the
                // WHOLE vector by its peak channel: a per-channel min() saturates the large
                // channels and washes hue toward white (a gold strip under strength 2.4
                // turned pale) — the energy beyond 1 is bloom's job, not the clamp's.
                vec3 emissive = uEmissive;
                if (uHasEmissiveTex == 1) {
                    emissive *= texture(uEmissiveTex, Uv(uEmissiveUvSet, uEmissiveUvT)).rgb;
                }
                float emissivePeak = max(emissive.r, max(emissive.g, emissive.b));
                if (emissivePeak > 1.0) {
                    emissive /= emissivePeak;
                }

                // KHR_materials_transmission: SCREEN-SPACE REFRACTION. Sample the copied
                // opaque scene at a coordinate bent by the (normal-mapped) surface normal;
                // roughness selects a blurrier mip; the base color tints. Per the spec the
                // transmitted light REPLACES the diffuse scatter by the transmission
                // fraction (factor × texture R, dielectric part only — a metal has no
                // dielectric lobe to pass light through); specular and emissive add on
                // top as for any surface, and alpha stays COVERAGE. (The earlier branch
                // forced alpha to 1 wherever anything opaque sat behind and dropped the
                // diffuse term entirely, so a frosted lens over a dark lamp housing
                // rendered as the housing — the Lincoln's black marker lens.)
                if (uAlphaMode == 3 && uTransmission > 0.0) {
                    // the transmitted fraction is the factor × the texture's R, whatever the
                    // metallic says. The spec gives transmission to the dielectric lobe only,
                    // but glTF defaults metallicFactor to 1 and exporters leave the key out at
                    // that default, so a Sketchfab car's lens arrives as a METAL authoring
                    // transmission; scaled by (1 − metallic) it transmitted nothing and was
                    // 25 % of a tinted mirror over the bulb — amber blinkers read as clear glass
                    // (the BMW E30, 2026-10-25). An authored transmission is the intent; the
                    // metallic still shapes the sheen (f0 = the base colour) and the diffuse
                    float transmission = uTransmission;
                    if (uHasTransmissionTex == 1) {
                        transmission *= texture(uTransmissionTex, Uv(uTransmissionUvSet, uTransmissionUvT)).r;
                    }
                    vec2 sceneSize = vec2(textureSize(uSceneTex, 0));
                    vec2 screenUv = gl_FragCoord.xy / sceneSize;
                    // two displacements, both physical for a thin shell. (1) The deviation
                    // the NORMAL MAP adds over the geometric normal: fluting authored in a
                    // normal map (the amber beacon) is a lens and wobbles; a smooth pane's
                    // exit face cancels the bend its entry face gives a ray. Displacing by
                    // the whole refracted ray duplicated the A-pillar and the hood through
                    // the '65 Mustang's windshield (2026-10-20). (2) The SLAB shift: inside
                    // glass of thickness uThickness the bent ray walks sideways before it
                    // exits parallel to where it came in, so what is seen moves by that
                    // walk — a world-space vector, projected, so it scales with distance:
                    // a car window shifts a few pixels, a dome's grazing rim visibly bends
                    vec3 refracted = refract(-v, nGeom, 1.0 / uIor);
                    vec3 bend = refract(-v, n, 1.0 / uIor) - refracted;
                    vec3 walk = refracted * (uThickness / max(dot(refracted, -nGeom), 0.25));
                    vec3 walkView = mat3(uView) * walk;
                    float viewDepth = max(-(uView * vec4(vWorldPos, 1.0)).z, 1e-4);
                    vec2 slabOffset = vec2(uProj[0][0] * walkView.x, uProj[1][1] * walkView.y) / viewDepth * 0.5;
                    // both offsets are NDC-scaled; the copy's coordinate is pixel / its size,
                    // and a pixel is NDC × the viewport
                    vec2 ndcToCopy = uViewport / sceneSize;
                    vec2 refractionOffset = ((mat3(uView) * bend).xy * 0.08 + slabOffset) * ndcToCopy;
                    vec2 sampleUv = clamp(screenUv + refractionOffset, vec2(0.002), min(ndcToCopy, vec2(0.998)));
                    // a sample that lands on something NEARER than this surface is not
                    // behind the glass: the dome's far wall, visible just above the
                    // antenna ball standing in front of it, showed a second ball
                    // (flying_saucer.glb, 2026-10-20); straight through is always behind,
                    // the depth test having kept this fragment
                    if (uHasDepth == 1) {
                        float sampleDepth = LinearDepth(texelFetch(uDepthTex, ivec2(sampleUv * sceneSize), 0).r);
                        if (sampleDepth < viewDepth * 0.999) {
                            sampleUv = screenUv;
                        }
                    }
                    vec4 behind = textureLod(uSceneTex, sampleUv, roughness * 3.0);
                    // an EMPTY refracted sample means nothing opaque behind this fragment —
                    // the diffuse term stays there (the dome edge over the backdrop must
                    // keep its tint, not vanish); where light does pass, the diffuse gives
                    // way to it (a frosted lens keeps its look wherever its transmission
                    // texture says so — the Lincoln's marker lens)
                    float transmitted = transmission * behind.a;
                    // WHERE light passes at all, the surface covers: everything seen at
                    // this pixel comes through the refracted sample, and the untransmitted
                    // remainder is the glass's own diffuse scatter, never the UNSHIFTED
                    // background. Raising coverage only by the transmitted fraction let
                    // 19 % of the straight-through background bleed past each of the
                    // saucer dome's two shells (transmission 0.75), four antennas each
                    // bent a little differently (flying_saucer.glb, 2026-10-20). The
                    // ramp keeps a soft transmission mask soft
                    float ramp = smoothstep(0.0, 0.25, transmission);
                    float alpha = mix(a, textureAlpha, behind.a * ramp);
                    // TWO BLEND PASSES (uGlassPass): what this fragment ERASES beneath it
                    // and what it CONTRIBUTES are not the same number. Where the refracted
                    // ray looks past the silhouette of what sits straight behind, into the
                    // void, the unshifted object must go (else it stays as a second
                    // antenna ball beside the refracted one) while the glass itself only
                    // covers at its authored alpha, so the backdrop beneath the visual
                    // shows through — the framebuffer holds no backdrop to paint. One
                    // blend cannot do both (its one source alpha is both factors), so
                    // pass 1 scales dst by 1 − cover and pass 2 adds this light at alpha
                    // what it may erase is OPAQUE geometry straight behind it (the depth copy
                    // says), not an earlier glass draw's displaced image: the inner shell's
                    // far wall, drawn after the outer wall, sits behind the antenna ball and
                    // must not wipe the ball the outer wall just displaced over the void
                    float straightBehind = uHasDepth == 1
                        ? step(LinearDepth(texelFetch(uDepthTex, ivec2(gl_FragCoord.xy), 0).r), uNearFar.y * 0.999)
                        : textureLod(uSceneTex, screenUv, roughness * 3.0).a;
                    float cover = mix(a, textureAlpha, max(behind.a, straightBehind) * ramp);
                    if (uGlassPass == 1) {
                        fragColor = vec4(0.0, 0.0, 0.0, cover);
                        return;
                    }
                    // the surface's OWN light, tone-mapped and encoded like any surface:
                    // the diffuse remainder at the coverage it now has; the sheen and glow
                    // damped by the authored coverage — unscaled, they blow a thin dome
                    // out to white at grazing angles
                    vec3 scatter = Encode(min(ToneMap((1.0 - transmitted) * diffuse), vec3(1.0)));
                    vec3 sheen = Encode(min(ToneMap(spec) + emissive, vec3(1.0)));
                    // the light that passes: the copy's encoded, already tone-mapped
                    // output, tinted in linear — never tone-mapped a second time
                    vec3 through = Encode(Decode(behind.rgb) * base.rgb);
                    // COVERAGE rises where light passes — toward the TEXTURE's alpha, not
                    // to 1: converters author a BLEND factor alpha as the fallback for
                    // viewers without transmission, and honouring it on top of refraction
                    // thins the dome to a ghost (the amber beacon, 2026-10-20), but an
                    // atlas's alpha-0 texels mean no glass at all, and raising those to
                    // full painted the Lincoln's cornering lamp as a black pane (its lens
                    // atlas is empty where the lamp is; same day). Over the empty backdrop
                    // the authored coverage stands
                    fragColor = vec4(scatter * alpha + sheen * a + through * transmitted * textureAlpha, alpha);
                    return;
                }

                // PREMULTIPLIED output — the FBO is sampled as Premul and the blend pass
                // uses One/OneMinusSrcAlpha. Alpha is COVERAGE per the glTF spec: EVERY term
                // scales by it, INCLUDING specular. (An earlier "glass reflects at full
                // strength" un-attenuated spec term painted an environment-reflection film
                // over the alpha-0 holes of CUTOUT textures — invisible interior shells
                // rendered as solid dark occluders. Files wanting full-strength glass
                // reflections author KHR_materials_transmission, which is not coverage.)
                vec3 color = Encode(min(ToneMap(diffuse + spec) + emissive, vec3(1.0)));
                fragColor = vec4(color * a, a);
            }
            """);

        // The program object is created only after both stages have compiled, and the caller owns
        // the returned handle and deletes it with the scene.
        var program = gl.CreateProgram();
        // The handles attached here come from CompileShader above. The attribute slots of the
        // linked program are the ones fixed by the vertex stage's layout qualifiers, so no
        // BindAttribLocation call has to precede the link.
        gl.AttachShader(program, vertex);
        // At link time the fragment stage's inputs are matched to the vertex stage's outputs by
        // name and type. A varying added to only one source is the kind of mismatch the link check
        // below reports.
        gl.AttachShader(program, fragment);
        // Linking joins the two stages into one executable and assigns uniform locations. Sampler
        // uniforms start out bound to texture unit 0 after a link, so a draw that samples several
        // textures must give each sampler its own unit once the program is in use. Otherwise they
        // would all read unit 0.
        gl.LinkProgram(program);
        // The status is captured now but tested only after the shader objects are released below.
        // That order means the cleanup runs on both outcomes before any exception is thrown.
        gl.GetProgram(program, GLEnum.LinkStatus, out int linked);
        // Detaching and deleting the shader objects happens on both the success and the failure
        // path. A linked program keeps its own executable, so the shader objects are not needed
        // after LinkProgram, and neither path leaks them.
        gl.DetachShader(program, vertex);
        // Detaching does not touch the linked executable; the program keeps drawing with no
        // shaders attached.
        gl.DetachShader(program, fragment);
        // A shader that is still attached to a program is only flagged for deletion. Because both
        // were detached first, DeleteShader frees them at once instead of waiting for the
        // program's own deletion.
        gl.DeleteShader(vertex);
        // After this call neither the vertex nor the fragment handle is valid, so neither local
        // may be used again in this method.
        gl.DeleteShader(fragment);
        // A LinkStatus of zero means the link failed. This catches stage mismatches that compiling
        // each stage alone cannot catch, such as an input in one stage with no matching output in
        // the other.
        if (linked == 0)
        {
            // The info log has to be read before DeleteProgram, because the log belongs to the
            // program object.
            var log = gl.GetProgramInfoLog(program);
            // The failed program is deleted before throwing, so a link error leaves no GL objects
            // behind from this call.
            gl.DeleteProgram(program);
            // The message carries the driver's info log, whose wording differs between drivers.
            // Both shader objects and the program are already deleted by now, so the caller gets
            // the exception and no handle.
            throw new InvalidOperationException($"Model shader program failed to link: {log}");
        }

        // On success the handle is non-zero and linked. Uniform locations are looked up from it
        // afterwards, and the GLSL compiler may remove uniforms it finds unused.
        return program;
    }
}
