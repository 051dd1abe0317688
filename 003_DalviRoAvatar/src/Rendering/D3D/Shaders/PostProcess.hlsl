// PostProcess.hlsl - the full-screen vertex shader (also used by Ssao.hlsl) and the last pass
// onto the back buffer: AO, exposure, filmic tone map, gamma, FXAA, rain and the debug views.

cbuffer Post : register(b0)
{
    float4 Params;  // 1/width, 1/height, AO strength (0 with AO off), exposure
    float4 Flags;   // FXAA on (1) or off (0), debug view
    float4 Rain;    // amount, clock in seconds, outdoor exposure 0..1
};

Texture2D    Colour        : register(t0);  // linear HDR colour
Texture2D    Occlusion     : register(t1);  // blurred AO at half size; unbound with AO off
Texture2D    NormalDepth   : register(t2);  // normal, view depth in w
SamplerState LinearSampler : register(s0);

// The debug views, numbered as the DebugView enum.
#define VIEW_FINAL      0
#define VIEW_OCCLUSION  1
#define VIEW_NORMALS    2
#define VIEW_DEPTH      3
#define VIEW_NOTONEMAP  4

struct VSOut
{
    float4 position : SV_Position;
    float2 uv       : TEXCOORD0;
};

// Vertices 0, 1, 2 at (-1, 1), (3, 1), (-1, -3): one triangle that covers the screen.
VSOut VSMain(uint id : SV_VertexID)
{
    VSOut o;
    o.uv = float2((float)((id << 1) & 2), (float)(id & 2));
    o.position = float4(o.uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
    return o;
}

float Luma(float3 c)
{
    return dot(c, float3(0.299, 0.587, 0.114));
}

// Narkowicz's fit of the ACES curve: bright sky and lamps roll off instead of clipping.
float3 Filmic(float3 x)
{
    return saturate((x * (2.51 * x + 0.03)) / (x * (2.43 * x + 0.59) + 0.14));
}

// One pixel as it is shown: AO, exposure, tone map and gamma (the back buffer is not sRGB).
float3 Shade(float2 uv)
{
    float ao = lerp(1.0, Occlusion.SampleLevel(LinearSampler, uv, 0).r, Params.z);
    float3 c = Colour.SampleLevel(LinearSampler, uv, 0).rgb * ao * Params.w;
    if ((int)Flags.y != VIEW_NOTONEMAP)
    {
        c = Filmic(c);
    }
    return pow(saturate(c), 1.0 / 2.2);
}

// FXAA on the shown colours: across an edge, blend along it.
float3 Fxaa(float2 uv)
{
    float2 px = Params.xy;
    float3 rgbM = Shade(uv);
    float lumaNW = Luma(Shade(uv + float2(-1.0, -1.0) * px));
    float lumaNE = Luma(Shade(uv + float2(1.0, -1.0) * px));
    float lumaSW = Luma(Shade(uv + float2(-1.0, 1.0) * px));
    float lumaSE = Luma(Shade(uv + float2(1.0, 1.0) * px));
    float lumaM = Luma(rgbM);
    float lumaMin = min(lumaM, min(min(lumaNW, lumaNE), min(lumaSW, lumaSE)));
    float lumaMax = max(lumaM, max(max(lumaNW, lumaNE), max(lumaSW, lumaSE)));
    if (lumaMax - lumaMin < max(0.0312, lumaMax * 0.125))
    {
        return rgbM;
    }

    float2 dir = float2(-((lumaNW + lumaNE) - (lumaSW + lumaSE)), (lumaNW + lumaSW) - (lumaNE + lumaSE));
    float reduce = max((lumaNW + lumaNE + lumaSW + lumaSE) * 0.03125, 1.0 / 128.0);
    dir = clamp(dir / (min(abs(dir.x), abs(dir.y)) + reduce), -8.0, 8.0) * px;

    float3 a = 0.5 * (Shade(uv - dir / 6.0) + Shade(uv + dir / 6.0));
    float3 b = a * 0.5 + 0.25 * (Shade(uv - dir * 0.5) + Shade(uv + dir * 0.5));
    float lumaB = Luma(b);
    if (lumaB < lumaMin || lumaB > lumaMax)
    {
        return a;
    }
    return b;
}

// Falling streaks in columns three pixels wide, each with its own speed and phase, over a
// greyer picture; indoors (outdoor exposure 0) there is none.
float3 AddRain(float3 c, float2 uv)
{
    float amount = saturate(Rain.x * Rain.z);
    if (amount <= 0.0)
    {
        return c;
    }
    float column = floor(uv.x / Params.x / 3.0);
    float seed = frac(sin(column * 12.9898) * 43758.5453);
    float fall = frac(uv.y * (1.5 + seed) - Rain.y * (1.2 + seed * 0.8) + seed * 7.0);
    float streak = smoothstep(0.0, 0.04, fall) * (1.0 - smoothstep(0.04, 0.16, fall));
    // Heavier rain, more columns.
    streak *= step(1.0 - amount * 0.35, frac(seed * 91.7));
    float grey = Luma(c);
    c = lerp(c, float3(grey, grey, grey) * 0.85, amount * 0.35);
    return c + streak * 0.25 * amount;
}

float4 PSMain(VSOut input) : SV_Target
{
    int view = (int)Flags.y;
    if (view == VIEW_OCCLUSION)
    {
        float ao = Occlusion.SampleLevel(LinearSampler, input.uv, 0).r;
        return float4(ao, ao, ao, 1.0);
    }
    float4 nd = NormalDepth.SampleLevel(LinearSampler, input.uv, 0);
    if (view == VIEW_NORMALS)
    {
        return float4(nd.xyz * 0.5 + 0.5, 1.0);
    }
    if (view == VIEW_DEPTH)
    {
        // Near is dark, 200 feet and the sky are white.
        float d = nd.w > 0.0 ? saturate(nd.w / 200.0) : 1.0;
        return float4(d, d, d, 1.0);
    }

    float3 c;
    if (Flags.x > 0.5)
    {
        c = Fxaa(input.uv);
    }
    else
    {
        c = Shade(input.uv);
    }
    return float4(AddRain(c, input.uv), 1.0);
}
