// Marble: base texture, normal map, cube-map reflection and a specular term, lit in object space.
// Read by the stand-in Effect for its parameter and technique names; not compiled here.

float4x4 objTrans;
float4 eyePos;
float4 lightPos;
float4 lightDir;
float4 lightDiffuse;
float4 lightAmbient;
float4x4 cubeTrans;
float4 cubeEyeVec;
texture baseTex;
texture normalMap;
texture cubeMap;
float specularPower;
float4 specularColor;

sampler2D baseSampler = sampler_state { Texture = <baseTex>; };
sampler2D normalSampler = sampler_state { Texture = <normalMap>; };
samplerCUBE cubeSampler = sampler_state { Texture = <cubeMap>; };

struct VertexOut
{
    float4 pos : POSITION;
    float2 uv : TEXCOORD0;
    float3 eye : TEXCOORD1;
};

VertexOut MarbleVS(float4 pos : POSITION, float2 uv : TEXCOORD0)
{
    VertexOut o;
    o.pos = mul(pos, objTrans);
    o.uv = uv;
    o.eye = pos.xyz - eyePos.xyz;
    return o;
}

float4 MarblePS(VertexOut i) : COLOR
{
    float3 n = normalize(tex2D(normalSampler, i.uv).xyz * 2 - 1);
    float diffuse = saturate(dot(n, -lightDir.xyz));
    float3 reflected = mul(reflect(-normalize(cubeEyeVec.xyz), n), (float3x3)cubeTrans);
    float3 halfway = normalize(-lightDir.xyz - normalize(i.eye));
    float specular = pow(saturate(dot(n, halfway)), specularPower);
    float4 color = tex2D(baseSampler, i.uv) * (lightAmbient + diffuse * lightDiffuse);
    return color + texCUBE(cubeSampler, reflected) * 0.25 + specular * specularColor;
}

technique Marble
{
    pass P0
    {
        VertexShader = compile vs_2_0 MarbleVS();
        PixelShader = compile ps_2_0 MarblePS();
    }
}
