using System;
using System.Collections.Generic;

namespace TheGreatGame.Sim.Economy;

/// <summary>Прогрессивная шкала налога по ступеням дохода.</summary>
public sealed class TaxSchedule
{
    readonly List<(float minIncome, float rate)> _brackets = new List<(float minIncome, float rate)>();

    public IReadOnlyList<(float minIncome, float rate)> Brackets => _brackets;

    /// <summary>
    /// Добавляет ступень: доход сверх <paramref name="from"/> облагается по ставке <paramref name="rate"/>.
    /// </summary>
    /// <param name="from">нижняя граница дохода ступени.</param>
    /// <param name="rate">ставка налога на этой ступени.</param>
    public TaxSchedule Above(float from, float rate)
    {
        _brackets.Add((from, rate));
        // Re-sorted on every add so Tax can walk the brackets in ascending order; calls may come
        // in any order.
        _brackets.Sort((a, b) => a.minIncome.CompareTo(b.minIncome));
        return this;
    }

    public void Clear() => _brackets.Clear();

    /// <summary>Налог с заданного дохода.</summary>
    public float Tax(float income)
    {
        // Marginal tax: each bracket taxes only the slice up to the next threshold.
        // Above(0,0.1).Above(100,0.2) on an income of 150 gives 100·0.1 + 50·0.2 = 20. Income at
        // or below the lowest threshold is untaxed, and an empty schedule taxes nothing.
        float tax = 0f;
        for (int i = 0; i < _brackets.Count; i++)
        {
            float from = _brackets[i].minIncome;
            if (income <= from) break;
            float to = i + 1 < _brackets.Count ? Math.Min(income, _brackets[i + 1].minIncome) : income;
            tax += (to - from) * _brackets[i].rate;
        }
        return tax;
    }

    public override string ToString()
    {
        if (_brackets.Count == 0) return "нет";
        var parts = new List<string>();
        foreach (var b in _brackets) parts.Add($"{b.rate * 100:0}% свыше {b.minIncome:0}");
        return string.Join(", ", parts);
    }
}
