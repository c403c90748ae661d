namespace FuturesTester.Engine.Checks;

/// <summary>
/// データ検査の段階。 軽い順に並ぶ(報告の段階は項目の最大値)。
/// </summary>
public enum CheckLevel
{
    Green,
    Yellow,
    Red,
}
