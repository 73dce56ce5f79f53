/*
 * Copies one source file to its target path, overwriting any existing target, and first passes it
 * through a format converter when one is set.
 */
using System;
using System.Text;
using System.IO;

namespace SylaNex.E4D.Model
{
    public class ScanDataFileMapping
    {
        public String OriginalName { get; set; }
        public String TargetName { get; set; }
        public IFileFormatConverter FileFormatConverter { get; set; }

        public void Copy()
        {
            if (FileFormatConverter == null)
            {
                File.Copy(OriginalName, TargetName, true);
            }
            else
            {
                // Use a temp file and convert it to the dentalproject scan folder
                var tempfilename = Path.GetTempFileName();
                // Path.GetTempFileName has already created the temp file empty, so if the
                // converter writes nothing the target receives an empty file; the temp file is
                // deleted only after the copy succeeds.
                FileFormatConverter.Convert(OriginalName, tempfilename);
                File.Copy(tempfilename, TargetName, true);
                File.Delete(tempfilename);
            }
        }
    }
}
