// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Glow"
{
    SubShader { Pass { } }
}
