/*
 * Declares a per-index facts interface and the option enums for choosing level source, protection,
 * reduction, scenario, sessions and stop rule.
 */
namespace FuturesTester.Web.Research
{
    public interface IVpMinuteFacts
    {
        IReadOnlyList<int> Levels(int i);
        /// <summary>
        /// Nullable, so an index can report that it has no value.
        /// </summary>
        double? Atr(int i);
    }

    public enum VpLevelSource { Day, Rth, DayMorning }

    public enum VpProtect { None, P1, P2, P3, P4 }

    public enum VpReduce { None, R1, R2, R3, R4, R5, R6 }

    public enum VpScenario { A, B1, B2, B3, C1, C2, C3, D1, D2 }

    [Flags]
    public enum VpSessions
    {
        None = 0,
        Asia = 1,
        Europe = 2,
        America = 4,
        /// <summary>
        /// Sessions combine bitwise: All = 1|2|4 = 7, and Asia|America = 5.
        /// </summary>
        All = Asia | Europe | America
    }

    public enum VpStopRule { S1, S2, S3, S4, S5, S6, Bar }
}
