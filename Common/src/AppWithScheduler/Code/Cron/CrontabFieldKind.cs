using System;

namespace AppWithScheduler.Code.Cron
{
    /// <summary>
    /// Underlying values 0 to 4 follow field position, so reordering changes them.
    /// </summary>
    [Serializable]
    public enum CrontabFieldKind
    {
        Minute,     // 1'st field, index 0
        Hour,     // 2'nd field, index 1
        Day,     // 3'rd field, index 2
        Month,     // 4'th field, index 3
        DayOfWeek  // 5'th field, index 4
    }
}
