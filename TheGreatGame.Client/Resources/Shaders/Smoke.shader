// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Smoke"
{
    SubShader { Pass { } }
}
