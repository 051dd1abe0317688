// Ssao.hlsl - ambient occlusion at half size (D3D11Renderer.SsaoPass), drawn with the
// full-screen vertex shader of PostProcess.hlsl. PSMain estimates it, PSBlur filters it.

cbuffer Ssao : register(b0)
{
    float4 Params;  // radius in AO pixels, scale, median weight of the blur, focal length in AO pixels
    float4 Screen;  // 1/width, 1/height, width, height of the AO target
};

Texture2D    NormalDepth  : register(t0);   // normal, view depth in w (0: nothing drawn)
Texture2D    Occlusion    : register(t1);   // the raw AO, for the blur
SamplerState PointSampler : register(s1);

#define SAMPLES 12

struct VSOut
{
    float4 position : SV_Position;
    float2 uv       : TEXCOORD0;
};

float Hash(float2 p)
{
    return frac(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453);
}

// Position in view space from a pixel and its depth: x right, y down, z away from the eye.
float3 ViewPosition(float2 pixel, float depth)
{
    return float3((pixel - Screen.zw * 0.5) / Params.w * depth, depth);
}

float4 PSMain(VSOut input) : SV_Target
{
    float2 pixel = input.uv * Screen.zw;
    float depth = NormalDepth.SampleLevel(PointSampler, input.uv, 0).w;
    float3 p = ViewPosition(pixel, depth);
    // The surface normal in the same space, from the slopes of the positions; facing the eye.
    float3 n = normalize(cross(ddx(p), ddy(p)));
    if (dot(n, p) > 0.0)
    {
        n = -n;
    }
    if (depth <= 0.0)
    {
        return float4(1.0, 1.0, 1.0, 1.0);
    }

    // The radius in feet at this depth; farther samples are another surface, not a crease.
    float reach = 2.0 * Params.x / Params.w * depth;
    float angle = Hash(pixel) * 6.2831853;
    float occlusion = 0.0;
    [unroll] for (int i = 0; i < SAMPLES; i++)
    {
        // A spiral by the golden angle, turned per pixel; the blur removes the noise.
        float a = angle + i * 2.3999632;
        float2 q = pixel + float2(cos(a), sin(a)) * Params.x * ((i + 0.5) / SAMPLES);
        float qDepth = NormalDepth.SampleLevel(PointSampler, q * Screen.xy, 0).w;
        if (qDepth > 0.0)
        {
            float3 v = ViewPosition(q, qDepth) - p;
            float len = length(v) + 1e-4;
            occlusion += max(0.0, dot(v / len, n) - 0.1) * saturate(1.0 - len / reach);
        }
    }
    float ao = saturate(1.0 - Params.y * occlusion / SAMPLES);
    return float4(ao, ao, ao, 1.0);
}

float Median3(float a, float b, float c)
{
    return max(min(a, b), min(max(a, b), c));
}

// The middle of five values.
float Median5(float a, float b, float c, float d, float e)
{
    return Median3(e, max(min(a, b), min(c, d)), min(max(a, b), max(c, d)));
}

// The 3x3 mean and the median of the centre cross, weighted by Params.z: the median keeps
// edges where the mean would smear them.
float4 PSBlur(VSOut input) : SV_Target
{
    float2 t = Screen.xy;
    float c = Occlusion.SampleLevel(PointSampler, input.uv, 0).r;
    float left = Occlusion.SampleLevel(PointSampler, input.uv + float2(-t.x, 0.0), 0).r;
    float right = Occlusion.SampleLevel(PointSampler, input.uv + float2(t.x, 0.0), 0).r;
    float up = Occlusion.SampleLevel(PointSampler, input.uv + float2(0.0, -t.y), 0).r;
    float down = Occlusion.SampleLevel(PointSampler, input.uv + float2(0.0, t.y), 0).r;
    float corners = Occlusion.SampleLevel(PointSampler, input.uv + float2(-t.x, -t.y), 0).r
                  + Occlusion.SampleLevel(PointSampler, input.uv + float2(t.x, -t.y), 0).r
                  + Occlusion.SampleLevel(PointSampler, input.uv + float2(-t.x, t.y), 0).r
                  + Occlusion.SampleLevel(PointSampler, input.uv + float2(t.x, t.y), 0).r;
    float mean = (c + left + right + up + down + corners) / 9.0;
    float ao = lerp(mean, Median5(left, right, up, down, c), saturate(Params.z));
    return float4(ao, ao, ao, 1.0);
}
