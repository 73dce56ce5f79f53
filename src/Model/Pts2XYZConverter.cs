/*
 * Turns a points file into XYZ text for a margin line: the lines between a begin_ marker and an
 * end_ marker are copied unchanged and preceded by a fresh count of them. ScanDataFileMapping.Copy
 * calls it through IFileFormatConverter.
 */
using System;
using System.Text;
using System.IO;

namespace SylaNex.E4D.Model
{
    public class Pts2XYZConverter : IFileFormatConverter
    {
        public void Convert(string inputFileName, string outputFileName)
        {
            // format of input file is:
            /*
                9
                BEGIN_POINTS
                -13.5010 -7.3181 19.8432
                -13.6630 -7.3351 19.9233
                -13.8442 -7.3477 20.0435
                -13.9811 -7.3542 20.2028
                -14.0838 -7.3545 20.2071
                -14.2687 -7.3442 20.4116
                -14.4111 -7.3346 20.6250
                -14.4742 -7.3259 20.6534
                -14.7130 -7.2928 20.9665
                END_POINTS
            */

            string[] lines = File.ReadAllLines(inputFileName);
            StringBuilder sb = new StringBuilder();
            int i = 0;
            bool first = false, last = false;
            // Skips to the first line starting with begin_, in any case; first is true only if the
            // loop stopped on such a line.
            while (i < lines.Length && ! (first = lines[i].ToLowerInvariant().StartsWith("begin_")))
                i++;

            // Steps past the marker; start marks the first point line.
            i++; int start = i;

            // Each line up to the end_ marker is copied, blank lines included, and each adds to
            // the count.
            while (i < lines.Length && !(last = lines[i].ToLowerInvariant().StartsWith("end_")))
            {
                sb.AppendLine(lines[i]);
                i++;
            }
            // Both markers are needed; otherwise nothing is written and the output file stays as
            // it was.
            if (first & last)
            {
                // The header count in the input is ignored and recomputed: in the sample, start is
                // 2 and the loop stops at END_POINTS with i at 11, giving 9.
                sb.Insert(0, (i - start).ToString() + Environment.NewLine);
                File.WriteAllText(outputFileName, sb.ToString());
            }
        }
    }
}
