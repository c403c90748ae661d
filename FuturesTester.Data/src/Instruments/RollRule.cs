namespace FuturesTester.Data.Instruments;

/// <summary>When the front contract of an instrument rolls to the next one.</summary>
public enum RollRule
{
    /// <summary>Quarterly H M U Z, rolled the Tuesday before the third Friday of the month.</summary>
    QuarterlyBeforeThirdFriday,
    /// <summary>Gold G J M Q Z, rolled two business days before First Notice Day.</summary>
    GoldBeforeFirstNotice,
    /// <summary>A perpetual coin contract, which never rolls.</summary>
    Perpetual,
}
