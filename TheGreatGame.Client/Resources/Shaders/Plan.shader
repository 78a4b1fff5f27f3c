// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Plan"
{
    SubShader { Pass { } }
}
