/*
 * Builds a throwaway scanner case for each test in a uniquely named temp folder. It writes a
 * summary XML and the named files into a Smith_Anna subfolder, creates a practice with a new id,
 * and wires a converter to that summary, the shipped mapping file and that practice. Dispose
 * removes the whole root. Test parallelism is off because the practice counter and the static
 * stores that tests fill are shared.
 */
using System;
using System.IO;
using System.Linq;
using DentalConfig;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.DentalObjects;
using SylaNex.E4D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanImport04.Tests
{
    /// <summary>
    /// A scanner case made by hand in a temp folder: a summary file and the files it names.
    /// </summary>
    public sealed class CaseFolder : IDisposable
    {
        /// <summary>
        /// ADA 3 maps to FDI 16: quadrant (3-1)/8+1 = 1, position 2, and 8-2 = 6. ADA 4 maps to 15
        /// in the same way.
        /// </summary>
        public const string UpperCrownAndInlay =
            "<tooth ada_id=\"3\" type=\"Crown\" material=\"e.max\" shade=\"A2\" pts_margin=\"margin_16.pts\" />" +
            "<tooth ada_id=\"4\" type=\"Inlay\" material=\"Composite\" shade=\"A3\" />";

        public const string PrepAndAntagonist =
            "<PreparationScan stl_file=\"prep.stl\" /><AntagonistScan stl_file=\"antagonist.stl\" />";

        /// <summary>
        /// Each case gets a higher practice id, so custom definitions and patients that one test
        /// adds to the static stores never match another test's practice.
        /// </summary>
        private static int _practices;

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "scanimport04-" + Guid.NewGuid().ToString("N"));

        public string SummaryFile { get; }

        public Practice Practice { get; }

        public E4D2DentalProjectConverter Converter { get; }

        /// <summary>
        /// Writes the summary with the scans and teeth given, and each file named in files with its
        /// name as content. The practice is new for each case.
        /// </summary>
        public CaseFolder(string scans, string teeth, params string[] files)
        {
            // The tests expect this folder name to show up as the patient Smith, Anna and in the
            // imported order id.
            var caseDir = Path.Combine(Root, "Smith_Anna");
            Directory.CreateDirectory(caseDir);
            SummaryFile = Path.Combine(caseDir, "case_summary.xml");
            File.WriteAllText(SummaryFile, "<case version=\"1.0\" implementation=\"test\">" + scans + "<restorations>" + teeth + "</restorations></case>");
            foreach (var file in files)
                WriteFile(file, file.EndsWith(".pts") ? "2\nBEGIN_POINTS\n1 2 3\n4 5 6\nEND_POINTS\n" : file);
            int id = ++_practices;
            Practice = new Practice { Id = new PracticeKey { PracticeId = id }, Laboratory = new Laboratory { LaboratoryId = 1 } };
            Converter = new E4D2DentalProjectConverter(SummaryFile, MappingFile, (lab, model, name) => Practice);
        }

        public static string MappingFile
        {
            get { return Path.Combine(ConfigBase.ApplicationSettings.ConfigDir, "ScanImport04.config"); }
        }

        public void WriteFile(string name, string content)
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(SummaryFile), name), content);
        }

        /// <summary>
        /// Status and warnings are reset on each call because Convert takes them by ref and would
        /// otherwise start from the previous values.
        /// </summary>
        public Treatment Convert(out ImportStatus status, out string warnings)
        {
            status = default(ImportStatus);
            warnings = null;
            return Converter.Convert(new LabModel(), Practice.Laboratory, ref status, ref warnings);
        }

        public Treatment Convert()
        {
            return Convert(out _, out _);
        }

        public ToothWork Work(Treatment treatment, string tooth)
        {
            // Single throws when the tooth has no work or has more than one.
            return treatment.ToothList.Single(tw => tw.ToothId == tooth);
        }

        public void Dispose()
        {
            // The delete is recursive and removes the case folder and any files the tests wrote.
            Directory.Delete(Root, true);
        }
    }
}
