// Character.hlsl - the skinned character (CharacterGpu), after Common.hlsli. The geometry stays
// in bind pose; each vertex is moved by up to four bones of the palette, which already holds
// the character's place in the scene.

static const float PI = 3.14159265;

cbuffer Material : register(b1)
{
    float4 BaseColour;
    float4 Surface;     // roughness, metallic, specular reflectance, occlusion strength
    float4 Subsurface;  // rgb, amount
    float4 Flags;       // colour map present, normal strength, anisotropy, alpha test
};

#define MAX_BONES 64

// Three rows of a 3x4 matrix per bone: rotation and, in w, translation.
cbuffer Bones : register(b2)
{
    float4 Palette[MAX_BONES * 3];
};

struct VSIn
{
    float3 position : POSITION;
    float3 normal   : NORMAL;
    float4 tangent  : TANGENT;      // w: handedness of the binormal
    float2 uv       : TEXCOORD0;
    uint4  bones    : BLENDINDICES;
    float4 weights  : BLENDWEIGHT;
};

struct VSOut
{
    float4 position : SV_Position;
    float3 world    : TEXCOORD0;
    float3 normal   : TEXCOORD1;
    float4 tangent  : TEXCOORD2;
    float2 uv       : TEXCOORD3;
};

struct ShadowOut
{
    float4 position : SV_Position;
    float2 uv       : TEXCOORD0;
};

struct Skinned
{
    float3 position;
    float3 normal;
    float3 tangent;
};

float3 BoneTransform(uint bone, float4 v)
{
    uint row = bone * 3;
    return float3(dot(Palette[row], v), dot(Palette[row + 1], v), dot(Palette[row + 2], v));
}

Skinned Skin(VSIn input)
{
    Skinned s;
    s.position = float3(0.0, 0.0, 0.0);
    s.normal = float3(0.0, 0.0, 0.0);
    s.tangent = float3(0.0, 0.0, 0.0);
    [unroll] for (int i = 0; i < 4; i++)
    {
        float w = input.weights[i];
        uint bone = input.bones[i];
        s.position += w * BoneTransform(bone, float4(input.position, 1.0));
        s.normal += w * BoneTransform(bone, float4(input.normal, 0.0));
        s.tangent += w * BoneTransform(bone, float4(input.tangent.xyz, 0.0));
    }
    return s;
}

VSOut VSMain(VSIn input)
{
    Skinned s = Skin(input);
    VSOut o;
    o.world = s.position;
    o.normal = s.normal;
    o.tangent = float4(s.tangent, input.tangent.w);
    o.uv = input.uv;
    o.position = mul(float4(s.position, 1.0), ViewProjection);
    return o;
}

ShadowOut VSShadow(VSIn input)
{
    Skinned s = Skin(input);
    ShadowOut o;
    o.position = mul(float4(s.position, 1.0), LightViewProjection);
    o.uv = input.uv;
    return o;
}

// Depth only: alpha-tested sheets such as hair cards cut the same holes in the shadow.
void PSShadow(ShadowOut input)
{
    float alpha = DiffuseMap.Sample(LinearSampler, input.uv).a;
    if (Flags.w > 0.5 && Flags.x > 0.5)
    {
        clip(alpha * BaseColour.a - 0.5);
    }
}

MainOut PSMain(VSOut input, bool front : SV_IsFrontFace)
{
    // Both maps are read before any branch, where their mip selection is well defined.
    float4 texel = DiffuseMap.Sample(LinearSampler, input.uv);
    float3 m = NormalMap.Sample(LinearSampler, input.uv).xyz * 2.0 - 1.0;

    float4 albedo = BaseColour;
    if (Flags.x > 0.5)
    {
        albedo *= texel;
    }
    if (Flags.w > 0.5)
    {
        clip(albedo.a - 0.5);
    }

    float3 n = normalize(input.normal);
    // Double-sided sheets are lit from the side that is seen.
    if (!front)
    {
        n = -n;
    }
    float3 t = input.tangent.xyz - n * dot(n, input.tangent.xyz);
    if (Flags.y > 0.0 && dot(t, t) > 1e-8)
    {
        t = normalize(t);
        float3 b = cross(n, t) * input.tangent.w;
        m.xy *= Flags.y;
        n = normalize(t * m.x + b * m.y + n * m.z);
    }

    // GGX distribution, Smith visibility and Schlick's Fresnel, for the sun.
    float3 v = normalize(CameraPosition.xyz - input.world);
    float3 l = normalize(LightDirection.xyz);
    float3 h = normalize(v + l);
    float nl = saturate(dot(n, l));
    float nv = max(dot(n, v), 1e-4);
    float nh = saturate(dot(n, h));
    float vh = saturate(dot(v, h));

    float rough = clamp(Surface.x, 0.04, 1.0);
    float a2 = rough * rough * rough * rough;
    float dd = nh * nh * (a2 - 1.0) + 1.0;
    float distribution = a2 / (PI * dd * dd);
    float k = (rough + 1.0) * (rough + 1.0) / 8.0;
    float visibility = (nl / (nl * (1.0 - k) + k)) * (nv / (nv * (1.0 - k) + k));
    float3 f0 = lerp(Surface.zzz, albedo.rgb, Surface.y);
    float3 fresnel = f0 + (1.0 - f0) * pow(1.0 - vh, 5.0);
    // Light colours are scaled for Lambert without 1/PI (as the scene), so the specular takes PI.
    float3 specular = PI * distribution * visibility * fresnel / max(4.0 * nl * nv, 1e-4) * nl;

    // Skin lets light wrap past the terminator, tinted by the subsurface colour.
    float wrap = saturate((dot(n, l) + 0.5) / 1.5);
    float3 diffuseSun = lerp(float3(nl, nl, nl), wrap * Subsurface.rgb, saturate(Subsurface.w));
    float3 diffuse = albedo.rgb * (1.0 - Surface.y) * (1.0 - fresnel);

    float3 sun = LightColour.rgb * LightColour.w * ShadowFactor(input.world);
    float3 colour = sun * (diffuse * diffuseSun + specular)
                  + albedo.rgb * (1.0 - Surface.y) * (Ambient(n) + LocalLights(input.world, n));

    MainOut o;
    o.colour = float4(colour, 1.0);
    o.normal = float4(n, input.position.w);
    return o;
}
