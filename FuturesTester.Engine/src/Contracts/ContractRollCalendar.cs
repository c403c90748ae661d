/*
 * Decides which futures contract is the front one on a date and when each contract rolls, under
 * the quarterly rule and the gold rule. The gold rule is based on first notice day. Front scans
 * candidate contracts in year and month order and returns the first whose roll date is still
 * ahead. It gets that date from RollDate, which for gold relies on FirstNoticeDay and a
 * business-day calendar.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Contracts;

public static class ContractRollCalendar
{
    private static readonly char[] Quarterly = ['H', 'M', 'U', 'Z'];
    private static readonly char[] Gold = ['G', 'J', 'M', 'Q', 'Z'];

    /// <summary>
    /// Gives each rule's months in order and whether it counts business days, which only the gold
    /// rule does.
    /// </summary>
    private static (char[] Months, bool Observed) Of(RollRule rule) => rule switch
    {
        RollRule.QuarterlyBeforeThirdFriday => (Quarterly, false),
        RollRule.GoldBeforeFirstNotice => (Gold, true),
        _ => throw new ArgumentOutOfRangeException(nameof(rule), $"No roll for {rule}"),
    };

    public static DateOnly RollDate(ContractSymbol expiring, SessionCalendar? calendar = null)
    {
        var rule = Instrument.ByRoot(expiring.Root).Roll;
        switch (rule)
        {
            case RollRule.QuarterlyBeforeThirdFriday:
                // Quarterly contracts roll three calendar days before their third Friday.
                return expiring.ThirdFriday().AddDays(-3);
            case RollRule.GoldBeforeFirstNotice:
                // Two business days before First Notice Day.
                calendar ??= SessionCalendar.ForRoot(expiring.Root);
                var notice = FirstNoticeDay(expiring, calendar);
                // Steps back one day at a time, counting only business days, until two have
                // passed.
                for (int done = 0; done < 2;)
                {
                    notice = notice.AddDays(-1);
                    if (calendar.IsBusinessDay(notice)) done++;
                }
                return notice;
            default:
                throw new ArgumentOutOfRangeException(nameof(expiring), $"No roll for {rule}");
        }
    }

    /// <summary>The last business day before the delivery month.</summary>
    public static DateOnly FirstNoticeDay(ContractSymbol contract, SessionCalendar calendar)
    {
        // Starts from the day before the first of the delivery month and steps back over
        // non-business days.
        var day = new DateOnly(contract.Year,
            ContractSymbol.MonthOf(contract.MonthCode), 1).AddDays(-1);
        while (!calendar.IsBusinessDay(day)) day = day.AddDays(-1);
        return day;
    }

    public static ContractSymbol Front(string root, DateOnly tradingDate, SessionCalendar? calendar = null)
    {
        var inst = Instrument.ByRoot(root);
        var (months, observed) = Of(inst.Roll);
        // Метальному календарю нужен SessionCalendar, чтобы отмерить
        // бизнес-дни до начала месяца поставки.
        if (observed) calendar ??= SessionCalendar.ForRoot(root);
        // Scans from the year before to the year after the date; reaching the throw means no
        // contract fitted.
        for (int year = tradingDate.Year - 1; year <= tradingDate.Year + 1; year++)
        {
            foreach (char month in months)
            {
                var c = new ContractSymbol(root, month, year);
                var start = new DateOnly(year, ContractSymbol.MonthOf(month), 1);
                // For gold, contracts whose delivery month has begun are skipped, and a date
                // before the 15th of the month preceding delivery takes that contract without
                // computing its roll date.
                if (observed && tradingDate >= start) continue;
                if (observed && tradingDate < start.AddMonths(-1).AddDays(14)) return c;
                if (tradingDate < RollDate(c, calendar)) return c;
            }
        }
        throw new ArgumentOutOfRangeException(nameof(tradingDate));
    }
}
