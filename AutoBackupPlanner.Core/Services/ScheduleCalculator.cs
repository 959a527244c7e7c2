/*
 * Computes backup times as a chain that starts each day at the chosen start time and steps forward
 * by a fixed number of hours.
 */
namespace AutoBackupPlanner.Core.Services;

/// <summary>Calcula próximas execuções sempre alinhadas ao Horário inicial escolhido pelo usuário.</summary>
public static class ScheduleCalculator
{
    /// <summary>Calcula a primeira execucao elegivel estritamente apos <paramref name="nowLocal"/>, alinhada ao Horario inicial.</summary>
    public static DateTime GetNextExecution(DateTime nowLocal, int intervalHours, TimeOnly startTime)
    {
        if (intervalHours is < 1 or > 24) throw new ArgumentOutOfRangeException(nameof(intervalHours));
        var baseTime = nowLocal.Date.Add(startTime.ToTimeSpan());
        if (baseTime > nowLocal) return baseTime;

        // Example: start 08:00, interval 6 h, now 14:30. Elapsed is 6.5, floor(6.5/6) is 1, plus 1
        // gives 2 steps, so the result is 20:00. At exactly 14:00 the result is also 20:00,
        // strictly after now.
        var elapsed = (nowLocal - baseTime).TotalHours;
        var intervals = Math.Floor(elapsed / intervalHours) + 1;
        var candidate = baseTime.AddHours(intervals * intervalHours);
        while (candidate <= nowLocal) candidate = candidate.AddHours(intervalHours);
        return candidate;
    }

    // Mantém a indexação da cadeia original após considerar esta execução concluída.
    public static DateTime GetFollowingExecution(DateTime scheduledExecution, int intervalHours)
    {
        if (intervalHours is < 1 or > 24) throw new ArgumentOutOfRangeException(nameof(intervalHours));
        // The chain does not realign to the start time after midnight; for example, 20:00 plus 6
        // hours gives 02:00.
        return scheduledExecution.AddHours(intervalHours);
    }
}
