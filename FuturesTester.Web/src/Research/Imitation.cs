namespace FuturesTester.Web.Research;

/// <summary>Сделка из твоего лога, без денег — только то, что нужно для сопоставления.</summary>
public sealed record LogicExample(int Index, DateOnly TradingDate, int Side, string Kind, double R);

/// <summary>Одна группа лога: направление × участок × ожидаемый конец.</summary>
public sealed record LogicGroupSpec(string Key, string Name, int Side, string Kind, int Exit, TimeOnly From, TimeOnly To);

/// <summary>Отобранное правило-имитация с долей пойманных сделок и долей ложных входов.</summary>
public sealed record ImitationRule(IReadOnlyList<SetupRuleCondition> Conditions, int Caught, int Entries, double Recall, double FalseRate)
{
    /// <summary>То же чистое: доля минус монетка.</summary>
    public double J => Math.Round(Recall - FalseRate, 4);
    /// <summary>
    /// Text joins the condition texts with the Russian word for "and", so a rule reads as one
    /// conjunction of all its conditions. An empty Conditions list gives an empty string. Order
    /// follows the list, so two rules with the same conditions in different order render
    /// differently.
    /// </summary>
    public string Text => string.Join(" и ", Conditions.Select(c => c.Text));
}

/// <summary>Итог проверки «угадывалка против монетки» на одной группе лога.</summary>
public sealed record ImitationCheck(int Folds, int Caught, int Entries, double? Recall, double? FalseRate);

/// <summary>Группа в отчёте: то, что было в логе, и то, что сказала копия.</summary>
public sealed record LogicRule(ImitationRule Imitation, double StopScale, PartStats Backtest, PartStats Forward,
    bool BeatsChance, bool Steady, int QuartersUp, int Quarters, bool HoldsForward)
{
    /// <summary>Прошла ли копия приёмку: лучше монетки, устойчива и держится на форварде.</summary>
    public bool Passed => BeatsChance && Steady && HoldsForward;
}
