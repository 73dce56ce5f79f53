// Stands in for the host program (the dental-lab desktop program that loads the plug-in): its
// configuration, tooth numbering, translation and message box, with only the members the plug-in calls.
using System;
using System.IO;
using DentalConfig.Configuration;

namespace DentalConfig
{
    public class ConfigBase
    {
        public static Settings ApplicationSettings { get; } = new Settings();

        public static Translation Translation { get; } = new Translation();

        /// <summary>
        /// True when a file can be created in the directory.
        /// </summary>
        public static bool CheckDirectoryWritePermissions(string directory)
        {
            try
            {
                using (File.Create(Path.Combine(directory, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public class Config : ConfigBase
    {
    }

    public static class I18nProvider
    {
        /// <summary>
        /// Universal tooth number (1-32) to FDI: 1-8 are 18-11, 9-16 are 21-28, 17-24 are 38-31
        /// and 25-32 are 41-48. Any other number gives 0.
        /// </summary>
        public static int GetToothNumberFDI(int ada)
        {
            if (ada < 1 || ada > 32)
                return 0;
            int quadrant = (ada - 1) / 8 + 1;
            int position = (ada - 1) % 8;
            // Quadrants 1 and 3 run from the back to the middle, 2 and 4 from the middle back.
            return quadrant * 10 + (quadrant % 2 == 1 ? 8 - position : position + 1);
        }

        public static string GetToothNumberForDisplay(int fdi)
        {
            return fdi.ToString();
        }
    }

    /// <summary>
    /// Holds no texts: a key comes back as it is, with the arguments after it.
    /// </summary>
    public class Translation
    {
        public string this[string key]
        {
            get { return key; }
        }

        public string StringFormat(string key, params object[] args)
        {
            return args.Length == 0 ? key : key + ": " + string.Join(", ", args);
        }

        /// <summary>
        /// Keeps the default text, as there is no translation for any key.
        /// </summary>
        public bool TryTranslate(string key, ref string text)
        {
            return false;
        }
    }

    public static class ExoMessageBox
    {
        public static void Show(string text)
        {
            Console.Error.WriteLine(text);
        }
    }
}
