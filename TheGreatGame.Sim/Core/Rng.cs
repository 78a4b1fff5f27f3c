using System;
using System.Collections.Generic;

namespace TheGreatGame.Sim.Core;

/// <summary>
/// Детерминированный генератор случайных чисел: одно и то же семя даёт одну и ту же последовательность.
/// xoshiro128**, засеянный через SplitMix64. (Не связан с <see cref="Random"/>.)
/// </summary>
public sealed class Rng
{
    uint _s0, _s1, _s2, _s3;

    public Rng(ulong seed)
    {
        // The state is seeded through SplitMix64 so that no seed leaves it all zeros.
        ulong x = seed;
        ulong a = SplitMix64(ref x);
        ulong b = SplitMix64(ref x);
        _s0 = (uint)a; _s1 = (uint)(a >> 32);
        _s2 = (uint)b; _s3 = (uint)(b >> 32);
    }

    public uint NextUInt()
    {
        // xoshiro128** scrambler, read from _s1 before the state update. Reordering any step below
        // changes every sequence, so existing seeds would no longer reproduce.
        uint result = Rotl(_s1 * 5u, 7) * 9u;
        uint t = _s1 << 9;

        _s2 ^= _s0;
        _s3 ^= _s1;
        _s1 ^= _s2;
        _s0 ^= _s3;
        _s2 ^= t;
        _s3  = Rotl(_s3, 11);

        return result;
    }

    /// <summary>Случайное число из интервала [0; 1).</summary>
    public float NextFloat() => (NextUInt() >> 8) * (1f / (1u << 24));

    /// <summary>Случайное целое из интервала [0; maxExclusive).</summary>
    public int NextInt(int maxExclusive)
        => (int)(((ulong)NextUInt() * (uint)maxExclusive) >> 32);

    /// <summary>Случайное целое из интервала [min; maxInclusive].</summary>
    public int Range(int min, int maxInclusive) => min + NextInt(maxInclusive - min + 1);

    /// <summary>Случайное отклонение в пределах ±amplitude.</summary>
    public float Noise(float amplitude) => (NextFloat() * 2f - 1f) * amplitude;

    /// <summary>Истина с вероятностью <paramref name="probability"/>.</summary>
    public bool Chance(float probability) => NextFloat() < probability;

    /// <summary>Перемешивает список на месте (Фишер — Йетс).</summary>
    public void Shuffle<T>(IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // j may equal i itself, which keeps all orderings equally likely.
            int j = NextInt(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    static uint Rotl(uint x, int k) => (x << k) | (x >> (32 - k));

    static ulong SplitMix64(ref ulong x)
    {
        x += 0x9E3779B97F4A7C15ul;
        ulong z = x;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
        return z ^ (z >> 31);
    }
}
