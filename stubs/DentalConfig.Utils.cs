// Stands in for the host program: its import logger and helpers.
using System;
using System.Collections.Generic;
using System.IO;

namespace DentalConfig.Utils
{
    /// <summary>
    /// Collects lines and writes them all to a file on Save, when the file's folder exists.
    /// </summary>
    public class Customlogger
    {
        private readonly string _fileName;
        private readonly List<string> _lines = new List<string>();

        public Customlogger(string fileName)
        {
            _fileName = fileName;
        }

        public void AppendLine(string format, params object[] args)
        {
            _lines.Add(args.Length == 0 ? format : string.Format(format, args));
        }

        public void AppendLineAndSave(string format, params object[] args)
        {
            AppendLine(format, args);
            Save();
        }

        public void Save()
        {
            Save(_fileName);
        }

        public void Save(string fileName)
        {
            if (Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(fileName))))
                File.WriteAllLines(fileName, _lines);
        }
    }

    public static class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(Exception ex)
        {
            var messages = new List<string>();
            for (var e = ex; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(Environment.NewLine, messages);
        }
    }
}

namespace DentalConfig.Utils.FileUtil
{
    public static class FileIOLongPath
    {
        /// <summary>
        /// "\\?\C:\scans" gives "C:\scans" and "\\?\UNC\server\scans" gives "\\server\scans".
        /// </summary>
        public static string RemoveUNCMarker(string path)
        {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\"))
                return path.Substring(4);
            return path;
        }
    }
}
