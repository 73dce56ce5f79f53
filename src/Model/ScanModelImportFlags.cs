namespace SylaNex.E4D.Model
{
    /// <summary>
    /// Возможные параметры при импорте модели снятия в E4D.
    /// </summary>
    public enum ScanModelImportFlags
    {
        /// <summary>
        /// Не заданы
        /// </summary>
        None,
        /// <summary>
        /// Принудительный верхний зубной ряд
        /// </summary>
        ForceUpperJaw = 1 << 0,
        /// <summary>
        /// Принудительный нижний зубной ряд
        /// </summary>
        ForceLowerJaw = 1 << 1
    }
}
