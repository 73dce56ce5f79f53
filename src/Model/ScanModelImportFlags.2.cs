/*
 * Enumerates import options: no override, or forcing the upper or lower jaw.
 */
namespace SylaNex.E4D.Model
{
    public enum ScanModelImportFlags
    {
        None = 0,
        ForceUpperJaw = 1,
        ForceLowerJaw = 2,
    }
}
