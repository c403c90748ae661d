namespace FuturesTester.Web;

/// <summary>Действие с кнопкой: ничего / дорезать хвост / пересчитать с нуля / поставить в ночную очередь / начать следующую.</summary>
public enum DiscoveryAction { None, ResumeCut, Restart, QueueNight, StartNext }
