// Common.hlsli - what Scene.hlsl and Character.hlsl share; ShaderLibrary.Combined puts it first.
// Matrices arrive row-major (ShaderCompiler packs them so) and multiply row vectors: mul(v, M),
// as System.Numerics builds them. Positions are Revit model coordinates in feet, Z up.

cbuffer Frame : register(b0)
{
    float4x4 ViewProjection;
    float4x4 LightViewProjection;
    float4   LightDirection;    // towards the sun
    float4   LightColour;       // rgb, power
    float4   AmbientColour;     // rgb, power
    float4   CameraPosition;
    float4   ShadowParams;      // texel size, depth bias, strength, on (1) or off (0)
    float4   Viewport;          // width, height, 1/width, 1/height
};

#define MAX_LIGHTS 24

// The project's lamps nearest the eye (D3D11Renderer.UploadLights): 1 + 2 x 24 registers.
cbuffer Lights : register(b3)
{
    float4 LightCount;                  // x
    float4 LightPosition[MAX_LIGHTS];   // xyz, 1 / range^2
    float4 LightTint[MAX_LIGHTS];       // rgb
};

Texture2D        DiffuseMap    : register(t0);
Texture2D        NormalMap     : register(t1);
Texture2D<float> ShadowMap     : register(t4);
SamplerState     LinearSampler : register(s0);
SamplerState     PointSampler  : register(s1);

// The main pass writes two targets: linear HDR colour, and the normal with the view depth in w,
// which the AO and the debug views read (0 where nothing was drawn).
struct MainOut
{
    float4 colour : SV_Target0;
    float4 normal : SV_Target1;
};

// 1 in full sun, down to 1 - strength in shadow; 3x3 samples soften the edge.
float ShadowFactor(float3 worldPos)
{
    if (ShadowParams.w < 0.5)
    {
        return 1.0;
    }
    float4 p = mul(float4(worldPos, 1.0), LightViewProjection);
    float3 ndc = p.xyz / p.w;
    float2 uv = float2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
    // Outside the light's square the map knows nothing: lit.
    if (any(uv < 0.0) || any(uv > 1.0) || ndc.z > 1.0)
    {
        return 1.0;
    }
    float lit = 0.0;
    [unroll] for (int y = -1; y <= 1; y++)
    {
        [unroll] for (int x = -1; x <= 1; x++)
        {
            float stored = ShadowMap.SampleLevel(PointSampler, uv + float2(x, y) * ShadowParams.x, 0);
            lit += (ndc.z - ShadowParams.y <= stored) ? 1.0 : 0.0;
        }
    }
    return 1.0 - ShadowParams.z * (1.0 - lit / 9.0);
}

// Diffuse light of the local lamps, fading to nothing at each lamp's range.
float3 LocalLights(float3 worldPos, float3 n)
{
    float3 sum = float3(0.0, 0.0, 0.0);
    int count = (int)LightCount.x;
    [loop] for (int i = 0; i < count; i++)
    {
        float3 d = LightPosition[i].xyz - worldPos;
        float d2 = max(dot(d, d), 1e-4);
        float fade = saturate(1.0 - d2 * LightPosition[i].w);
        sum += LightTint[i].rgb * (fade * fade) * saturate(dot(n, d * rsqrt(d2)));
    }
    return sum;
}

// Sky light from above, a little less from below.
float3 Ambient(float3 n)
{
    return AmbientColour.rgb * AmbientColour.w * (0.75 + 0.25 * n.z);
}
