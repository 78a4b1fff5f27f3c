// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Foliage"
{
    SubShader { Pass { } }
}
