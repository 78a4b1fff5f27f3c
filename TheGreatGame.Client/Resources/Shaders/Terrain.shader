// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Terrain"
{
    SubShader { Pass { } }
}
