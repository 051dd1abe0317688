// Scene.hlsl - the building's batches (SceneGpu), after Common.hlsli.

cbuffer Object : register(b1)
{
    float4x4 World;     // identity, or a door's swing about its hinge
    float4   Tint;      // linear colour
    float4   Options;   // x highlight (1), y cut height in feet
};

struct VSIn
{
    float3 position : POSITION;
    float3 normal   : NORMAL;
};

struct VSOut
{
    float4 position : SV_Position;
    float3 world    : TEXCOORD0;
    float3 normal   : TEXCOORD1;
};

VSOut VSMain(VSIn input)
{
    VSOut o;
    float4 world = mul(float4(input.position, 1.0), World);
    o.world = world.xyz;
    o.normal = mul(input.normal, (float3x3)World);
    o.position = mul(world, ViewProjection);
    return o;
}

// Depth only, from the light: no pixel shader is bound in the shadow pass.
float4 VSShadow(VSIn input) : SV_Position
{
    return mul(mul(float4(input.position, 1.0), World), LightViewProjection);
}

MainOut PSMain(VSOut input)
{
    // Nothing above the section cut.
    clip(Options.y - input.world.z);

    float3 n = normalize(input.normal);
    float3 l = normalize(LightDirection.xyz);
    float3 sun = LightColour.rgb * LightColour.w * saturate(dot(n, l)) * ShadowFactor(input.world);
    float3 colour = Tint.rgb * (sun + Ambient(n) + LocalLights(input.world, n));
    // The selected element glows orange.
    colour = lerp(colour, float3(1.0, 0.55, 0.1), Options.x * 0.45);

    MainOut o;
    o.colour = float4(colour, 1.0);
    o.normal = float4(n, input.position.w);
    return o;
}
