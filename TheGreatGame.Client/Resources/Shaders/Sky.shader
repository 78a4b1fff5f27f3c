// A blank placeholder: there is no renderer here.
Shader "TheGreatGame/Sky"
{
    SubShader { Pass { } }
}
