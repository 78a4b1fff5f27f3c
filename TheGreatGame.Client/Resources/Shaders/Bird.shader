// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Bird"
{
    SubShader { Pass { } }
}
