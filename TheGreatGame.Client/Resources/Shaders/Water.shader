// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Water"
{
    SubShader { Pass { } }
}
