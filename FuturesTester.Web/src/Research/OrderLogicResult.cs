namespace FuturesTester.Web.Research;

/// <summary>
/// Итоги логики приказов: только заявки, чья цель помечена в выведенной
/// схеме знанием «Экран» (<see cref="Knowledge.Known"/>), разложенные по
/// группам: основные, параметры и контроли.
/// </summary>
/// <param name="Orders">Всего найденных в файле заявок (без пояснительных).</param>
/// <param name="Learning">Из них заявок на обучение (цель «Экран»).</param>
/// <param name="Variants">Вариантов (единиц разложения), до опроса роутером.</param>
/// <param name="ChanceBar">Планка случайного попадания; <c>null</c>, если
/// ни одна группа не прошла её проверку.</param>
/// <param name="Groups">Группы в порядке канонической выведенной схемы.</param>
/// <param name="Unknown">Найдено, но не опознано как параметр.</param>
/// <param name="Note">Служебное сообщение выгрузки.</param>
public sealed record OrderLogicResult(
    int Orders,
    int Learning,
    int Variants,
    double? ChanceBar,
    IReadOnlyList<OrderGroupResult> Groups,
    int Unknown,
    string Note);
