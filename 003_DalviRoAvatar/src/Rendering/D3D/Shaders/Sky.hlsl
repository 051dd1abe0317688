// Sky.hlsl - the sky behind everything (D3D11Renderer.SkyPass): one triangle over the screen,
// drawn without buffers; every pixel looks up its view direction.

cbuffer Sky : register(b0)
{
    float4x4 InverseViewProjection;
    float4 SunDirection;    // towards the sun; w its height
    float4 SunColour;       // rgb, power
    float4 ZenithColour;    // rgb; w night
    float4 HorizonColour;
    float4 GroundColour;
    float4 EyePosition;
    float4 CloudLit;
    float4 CloudDark;
    float4 CloudParams;     // cover, clock in seconds, clouds on (1) or off (0)
};

struct VSOut
{
    float4 position : SV_Position;
    float2 ndc      : TEXCOORD0;
};

// Vertices 0, 1, 2 at (-1, 1), (3, 1), (-1, -3): one triangle that covers the screen.
VSOut VSMain(uint id : SV_VertexID)
{
    VSOut o;
    float2 uv = float2((float)((id << 1) & 2), (float)(id & 2));
    o.ndc = uv * float2(2.0, -2.0) + float2(-1.0, 1.0);
    o.position = float4(o.ndc, 1.0, 1.0);
    return o;
}

float Hash(float2 p)
{
    return frac(sin(dot(p, float2(127.1, 311.7))) * 43758.5453);
}

float Noise(float2 p)
{
    float2 i = floor(p);
    float2 f = frac(p);
    float2 u = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(Hash(i), Hash(i + float2(1.0, 0.0)), u.x),
                lerp(Hash(i + float2(0.0, 1.0)), Hash(i + float2(1.0, 1.0)), u.x), u.y);
}

// Five octaves of value noise, about 0..1.
float CloudNoise(float2 p)
{
    float v = 0.0;
    float amplitude = 0.5;
    [unroll] for (int i = 0; i < 5; i++)
    {
        v += amplitude * Noise(p);
        p = p * 2.03 + 17.0;
        amplitude *= 0.5;
    }
    return v;
}

float4 PSMain(VSOut input) : SV_Target
{
    float4 onFarPlane = mul(float4(input.ndc, 1.0, 1.0), InverseViewProjection);
    float3 dir = normalize(onFarPlane.xyz / onFarPlane.w - EyePosition.xyz);

    float3 colour;
    if (dir.z >= 0.0)
    {
        colour = lerp(HorizonColour.rgb, ZenithColour.rgb, sqrt(dir.z));
    }
    else
    {
        colour = lerp(HorizonColour.rgb, GroundColour.rgb, saturate(-dir.z * 4.0));
    }

    // Sun disc and glow while the sun is up or just below the horizon.
    float cosSun = saturate(dot(dir, normalize(SunDirection.xyz)));
    float sunUp = saturate(SunDirection.w * 20.0 + 1.0);
    colour += SunColour.rgb * SunColour.w * sunUp * (pow(cosSun, 1200.0) * 8.0 + pow(cosSun, 12.0) * 0.15);

    if (CloudParams.z > 0.5 && dir.z > 0.0)
    {
        // A cloud layer above the eye, drifting with the clock; thinner towards the horizon.
        float2 p = dir.xy / (dir.z + 0.08) * 1.2 + CloudParams.y * float2(0.010, 0.004);
        float c = CloudNoise(p);
        float density = smoothstep(1.0 - CloudParams.x, 1.2 - CloudParams.x, c) * saturate(dir.z * 6.0);
        float3 cloud = lerp(CloudLit.rgb, CloudDark.rgb, saturate((c - 0.4) * 2.0));
        colour = lerp(colour, cloud, density);
    }
    return float4(colour, 1.0);
}
