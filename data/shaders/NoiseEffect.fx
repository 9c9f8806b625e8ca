// Noise: base texture broken up by a noise texture, with a normal map and a specular term, lit in
// object space. Read by the stand-in Effect for its parameter and technique names; not compiled
// here.

float4x4 objTrans;
float4 eyePos;
float4 lightDir;
float4 lightDiffuse;
float4 lightAmbient;
texture baseTex;
texture noiseTex;
texture normalMap;
float specularPower;
float4 specularColor;

sampler2D baseSampler = sampler_state { Texture = <baseTex>; };
sampler2D noiseSampler = sampler_state { Texture = <noiseTex>; };
sampler2D normalSampler = sampler_state { Texture = <normalMap>; };

struct VertexOut
{
    float4 pos : POSITION;
    float2 uv : TEXCOORD0;
    float3 eye : TEXCOORD1;
};

VertexOut NoiseVS(float4 pos : POSITION, float2 uv : TEXCOORD0)
{
    VertexOut o;
    o.pos = mul(pos, objTrans);
    o.uv = uv;
    o.eye = pos.xyz - eyePos.xyz;
    return o;
}

float4 NoisePS(VertexOut i) : COLOR
{
    float3 n = normalize(tex2D(normalSampler, i.uv).xyz * 2 - 1);
    float diffuse = saturate(dot(n, -lightDir.xyz));
    float3 halfway = normalize(-lightDir.xyz - normalize(i.eye));
    float specular = pow(saturate(dot(n, halfway)), specularPower);
    float4 color = tex2D(baseSampler, i.uv) * tex2D(noiseSampler, i.uv * 4);
    return color * (lightAmbient + diffuse * lightDiffuse) + specular * specularColor;
}

technique Noise
{
    pass P0
    {
        VertexShader = compile vs_2_0 NoiseVS();
        PixelShader = compile ps_2_0 NoisePS();
    }
}
