// Stands in for the host program: the scan manager's jaws, tooth services and scan types.
namespace exoScanManager
{
    public enum Jaws
    {
        None,
        Upper,
        Lower
    }

    public static class ToothServices
    {
        /// <summary>
        /// FDI quadrants 1, 2, 5 and 6 are upper, 3, 4, 7 and 8 lower; anything else is None.
        /// </summary>
        public static Jaws GetJawForTooth(string fdi)
        {
            if (string.IsNullOrEmpty(fdi) || fdi.Length != 2)
                return Jaws.None;
            switch (fdi[0])
            {
                case '1': case '2': case '5': case '6':
                    return Jaws.Upper;
                case '3': case '4': case '7': case '8':
                    return Jaws.Lower;
                default:
                    return Jaws.None;
            }
        }

        /// <summary>
        /// The tooth at the same place in the opposing quadrant: 16 gives 46, 21 gives 31, 36 gives 26.
        /// A number outside the quadrants comes back as it is.
        /// </summary>
        public static string GetAntagonistToothNumber(string fdi)
        {
            int index = "12345678".IndexOf(fdi[0]);
            return index < 0 ? fdi : "43218765"[index] + fdi.Substring(1);
        }
    }
}

namespace exoScanManager.Model
{
    public enum ScanDataType
    {
        None,
        ScanSTLAntagonist,
        ScanSTLAntagonistLowerJaw,
        ScanSTLSituationPreopLowerJaw,
        IOCScan,
        XYZMargin
    }

    public enum AntagonistType
    {
        NoAntagonist,
        AntAgainstIOCScan,
        AntAgainstMarginScan
    }
}
