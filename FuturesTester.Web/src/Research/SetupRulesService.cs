/*
 * Builds per-setup counts and rule searches from hand trades recorded in lab sessions. Setup names
 * are compared through Key, so case, extra spaces and trailing punctuation don't split one setup
 * into several. Analyze takes learning trades up to the tape's HistoryParts.BackTo and derives a
 * typical stop in M5 ATR and target in R from them. It then builds a New York time window from
 * their entry times, scans the tape with that exit, and passes the candidates plus all usable
 * trades to SetupRules.Search.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>Выход трейдера: стоп в долях ATR, цель в единицах риска, <paramref name="StopScales" /> для проверки широкого стопа.</summary>
public sealed record SetupExit(double StopAtr, double TargetR, IReadOnlyList<double> StopScales)
{
    /// <summary>Проверки широкого стопа.</summary>
    public static readonly IReadOnlyList<double> DefaultScales = [1, 1.25, 1.5, 2];
}

public static class SetupRulesService
{
    /// <summary>Та же форма названия касания от регистра и пробелов.</summary>
    public static string Key(string? setup)
    {
        char[] trim={'.',',',';',':','!','?','…'};
        // For example, "  Пробой  уровня. " becomes "пробой уровня": outer spaces are trimmed, the
        // trailing dot is dropped, inner runs of spaces collapse, and the result is lower-cased.
        return string.Join(' ',(setup??"").Trim().TrimEnd(trim).Split(' ',StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }

    public static HistoryParts Parts(MinuteTape tape)
        =>HistoryParts.Of(tape.Days.Select(d=>d.Date));

    public static IReadOnlyList<SetupCount> Counts(IEnumerable<LabSession> sessions,DateOnly learnTo)
    {
        List<LabHandTrade> all=[..sessions.SelectMany(s=>s.HandTrades()).Where(t=>!string.IsNullOrWhiteSpace(t.Note?.Setup))];
        // Each group is shown under its first trade's trimmed name, and the list is ordered by
        // learning trades, then usable trades, then name case-insensitively in Russian culture.
        return [..all.GroupBy(t=>Key(t.Note!.Setup)).Select(g=>Count(g.First().Note!.Setup!.Trim(),g,learnTo)).OrderByDescending(c=>c.Learning).ThenByDescending(c=>c.Usable).ThenBy(c=>c.Setup,StringComparer.Create(new("ru-RU"),true))];
    }

    /// <summary>
    /// День особый по календарю биржи: сессии нет, праздник или раннее закрытие.
    /// </summary>
    public static bool IsNews(SessionCalendar calendar, DateOnly date)
        => calendar.Get(date) is not { IsEarlyClose: false } || !calendar.IsBusinessDay(date);

    private static SetupCount Count(string name,IEnumerable<LabHandTrade> trades,DateOnly learnTo)
    {
        List<LabHandTrade> list=[..trades];
        // The arguments are the usable trades, the closed trades with R whose entry was marked
        // unplanned, the open trades, and the usable trades dated on or before learnTo.
        return new(name,list.Count(Usable),list.Count(t=>t.Closed&&t.R.HasValue&&t.Note?.EntryPlanned==false),list.Count(t=>!t.Closed),list.Count(t=>Usable(t)&&t.TradingDate<=learnTo));
    }

    /// <summary>
    /// A trade with no note or no EntryPlanned value still counts; only an explicit false excludes
    /// it.
    /// </summary>
    private static bool Usable(LabHandTrade t)=>t.Closed&&t.R.HasValue&&t.Note?.EntryPlanned!=false;

    public static SetupAnalysis Analyze(string root,IReadOnlyList<LabSession> sessions,ContinuousSeries series,MinuteTape tape,SessionCalendar calendar,Instrument instrument,BigTradeDays bigTrades,string setup,SetupRulesOptions? options=null)
    {
        options??=new(30,200,30,15,40,20,2026,20,60,5,3);
        List<(LabSession S,LabHandTrade T)> samples=[..sessions.SelectMany(s=>s.HandTrades().Select(t=>(S:s,T:t))).Where(x=>Key(x.T.Note?.Setup)==Key(setup))];
        HistoryParts parts=Parts(tape);
        SetupCount count=Count(samples.FirstOrDefault().T?.Note?.Setup?.Trim()??setup.Trim(),samples.Select(x=>x.T),parts.BackTo);
        List<(LabSession S,LabHandTrade T)> usable=[..samples.Where(x=>Usable(x.T))];
        List<(LabSession S,LabHandTrade T)> learn=[..usable.Where(x=>x.T.TradingDate<=parts.BackTo)];
        IReadOnlyList<double> scales=SetupExit.DefaultScales;
        // Trades whose M5 ATR at entry is missing or not positive are dropped, so the stop-to-ATR
        // ratio never divides by zero.
        List<(LabHandTrade T,double? Atr)> withAtr=[..learn.Select(x=>(x.T,Atr:x.S.AtrM5At(x.T.Index))).Where(x=>x.Atr.HasValue&&x.Atr.Value>0)];
        double? stopAtr=withAtr.Count==0?null:Median(withAtr.Select(x=>Math.Abs(x.T.EntryTicks-x.T.StopTicks)/x.Atr!.Value));
        List<double> ratios=[..learn.Where(x=>x.T.TargetTicks.HasValue&&x.T.EntryTicks!=x.T.StopTicks).Select(x=>(double)Math.Abs(x.T.TargetTicks!.Value-x.T.EntryTicks)/Math.Abs(x.T.EntryTicks-x.T.StopTicks))];
        // If fewer than half of the learning trades have a target ratio, targetR is 0, or null
        // when there are no learning trades. For example, 5 learning trades with 2 ratios give 0.
        double? targetR=ratios.Count*2<learn.Count||ratios.Count<=0?learn.Count<=0?null:0:Median(ratios);
        // With too few learning trades or no ATR-based stop, the rounded estimates are still
        // returned, but the scan is skipped.
        if (learn.Count<options.Needed||!stopAtr.HasValue)return new(root,setup,count,Round(stopAtr),Round(targetR),null,null,scales,SetupRules.NotEnough(learn.Count,options.Needed,usable.Count-learn.Count,parts.BackTo));
        List<TimeOnly> atTimes=[..learn.Select(x=>TimeOnly.FromDateTime(TradingCalendar.ToNewYork(tape.TimeAt(x.T.Index))))];
        // For entries at 09:32 and 10:47 New York time, the offsets are 932 and 1007 minutes after
        // 18:00, so the window runs from 09:30 to 10:50.
        int participationFrom=Floor5(atTimes.Min(t=>Since18(t)));
        int participationTo=Floor5(atTimes.Max(t=>Since18(t)))+5;
        TimeOnly from=At18(participationFrom);
        // The end is capped at 23 hours after 18:00, which is 17:00.
        TimeOnly until=At18(Math.Min(participationTo,23*60));
        SetupExit selected=new(stopAtr.Value,targetR??0,scales);
        List<ScanPlace> candidates=SetupScan.Run(tape,series,calendar,instrument,bigTrades,from,until,selected,learn.Select(x=>x.T.Index).ToHashSet(),0.50m,1);
        // Examples include usable trades after BackTo too, not only the learning ones.
        List<SetupExample> examples=[..usable.Select(x=>new SetupExample(x.T.Index,x.T.TradingDate,x.T.Side,x.T.R!.Value))];
        SetupRulesResult result=SetupRules.Search(candidates,scales,examples,options,parts);
        return new(root,setup,count,Round(stopAtr),Round(targetR),from.ToString("HH:mm"),until.ToString("HH:mm"),scales,result);
    }

    /// <summary>
    /// The double modulo keeps times before 18:00 positive. For example, 09:00 gives 900.
    /// </summary>
    private static int Since18(TimeOnly t)=>((t.Hour*60+t.Minute-18*60)%1440+1440)%1440;
    private static int Floor5(int minutes)=>minutes/5*5;
    private static TimeOnly At18(int minutes)=>new TimeOnly(18,0).AddMinutes(minutes);
    private static double Median(IEnumerable<double> values)
    {
        double[] v=[..values.OrderBy(x=>x)];
        // Callers only pass non-empty input. For example, {1, 3, 4, 9} gives (3+4)/2 = 3.5.
        return v.Length%2==1?v[v.Length/2]:(v[v.Length/2-1]+v[v.Length/2])/2;
    }

    private static double? Round(double? v)=>v.HasValue?Math.Round(v.Value,3):null;
}
