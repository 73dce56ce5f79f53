/*
 * Tests that a converted case folder is copied into a project folder under new names. The tests
 * also check that incomplete cases copy nothing, that scan names pointing outside the case folder
 * are ignored, that only the preferred model type in a group is copied, that jaw-named scans are
 * skipped when restorations are in both jaws, and that a matrix template named by a setting is
 * copied. Each test builds a CaseFolder, calls Convert, then uses the shared Copy helper. The last
 * test calls the completeness check directly on a loaded project.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalConfig;
using SylaNex.E4D.Configuration;
using SylaNex.E4D.Model;
using Xunit;

namespace ScanImport04.Tests
{
    /// <summary>
    /// After Convert the case's files are copied into the dental project folder; the watcher's
    /// completeness check runs on the same parts outside WPF.
    /// </summary>
    public class CopyTests
    {
        [Fact]
        public void FilesLandUnderTheirNewNames()
        {
            using var c = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay, "prep.stl", "antagonist.stl", "margin_16.pts");
            c.Convert();

            var target = Copy(c, out var copied, out var error, out var files);

            Assert.True(copied);
            Assert.Equal("", error);
            // Only the summary path is reported in files, though five files land in the target
            // folder.
            Assert.Equal(new[] { Path.Combine(target, "case_summary.xml") }, files);
            // Ordinal ordering puts the uppercase "P1-" names before the lowercase ones, which is
            // the order of the expected array.
            Assert.Equal(new[] { "P1-16-margin.xyz", "P1-lowerjaw.stl", "P1-upperjaw.stl", "case_summary.xml", "import.log" },
                         Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
            Assert.Equal("prep.stl", File.ReadAllText(Path.Combine(target, "P1-upperjaw.stl")));
            Assert.Equal("antagonist.stl", File.ReadAllText(Path.Combine(target, "P1-lowerjaw.stl")));
            // The expected .xyz content is a count line of 2 followed by two coordinate lines.
            Assert.Equal(new[] { "2", "1 2 3", "4 5 6" }, File.ReadAllLines(Path.Combine(target, "P1-16-margin.xyz")));
        }

        [Fact]
        public void IncompleteCaseCopiesNothing()
        {
            // No antagonist.stl is written, so the lower jaw scan is missing.
            using var c = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay, "prep.stl", "margin_16.pts");
            c.Convert();

            var target = Copy(c, out var copied, out var error, out _);

            Assert.False(copied);
            Assert.Equal("ScanImport04.ScanDataIncomplete", error);
            // Not even the summary or log is written, so the target stays empty.
            Assert.Empty(Directory.GetFiles(target));
        }

        [Fact]
        public void ScanNameOutsideTheCaseFolderIsPassedOver()
        {
            using var c = new CaseFolder("<PreparationScan ply_file=\"../prep.ply\" stl_file=\"prep.stl\" />", CaseFolder.UpperCrownAndInlay, "prep.stl", "margin_16.pts");
            // This creates the file that "../prep.ply" resolves to, so the ply is passed over
            // because of its path, not because it is absent.
            File.WriteAllText(Path.Combine(c.Root, "prep.ply"), "outside");
            c.Convert();

            var target = Copy(c, out var copied, out _, out _);

            Assert.True(copied);
            Assert.Equal("prep.stl", File.ReadAllText(Path.Combine(target, "P1-upperjaw.stl")));
            Assert.False(File.Exists(Path.Combine(target, "P1-upperjaw.ply")));
        }

        [Fact]
        public void GroupOfModelTypesCopiesOnlyThePreferred()
        {
            using var c = new CaseFolder("<PreparationScan stl_file=\"prep.stl\" /><PreparationScanRaw stl_file=\"raw.stl\" />", CaseFolder.UpperCrownAndInlay, "prep.stl", "raw.stl", "margin_16.pts");
            c.Convert();

            var target = Copy(c, out _, out _, out _);

            Assert.Equal("prep.stl", File.ReadAllText(Path.Combine(target, "P1-upperjaw.stl")));
            // The four files are the upper jaw, margin, summary and log; raw.stl is not copied
            // alongside prep.stl.
            Assert.Equal(4, Directory.GetFiles(target).Length);

            // When the raw type is the only one in the group, it is copied in its place.
            using var rawOnly = new CaseFolder("<PreparationScanRaw stl_file=\"raw.stl\" />", CaseFolder.UpperCrownAndInlay, "raw.stl", "margin_16.pts");
            rawOnly.Convert();
            target = Copy(rawOnly, out _, out _, out _);
            Assert.Equal("raw.stl", File.ReadAllText(Path.Combine(target, "P1-upperjaw.stl")));
        }

        [Fact]
        public void RestorationsInBothJawsSkipTheScansNamedByJaw()
        {
            // Adding a crown on tooth 30 puts restorations in both jaws.
            using var c = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay + "<tooth ada_id=\"30\" type=\"Crown\" />", "prep.stl", "antagonist.stl", "margin_16.pts");
            c.Convert();

            var target = Copy(c, out var copied, out _, out _);

            Assert.True(copied);
            // Neither jaw STL is copied; only the margin, summary and log remain.
            Assert.Equal(new[] { "P1-16-margin.xyz", "case_summary.xml", "import.log" },
                         Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
        }

        [Fact]
        public void TransformationMatrixTemplateIsCopiedWhenTheSettingNamesIt()
        {
            using var c = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay, "prep.stl", "antagonist.stl", "margin_16.pts");
            c.Convert();
            // ApplicationSettings is shared static state, so the finally block restores ConfigDir
            // and clears the matrix setting for the other tests.
            var settings = ConfigBase.ApplicationSettings;
            var configDir = settings.ConfigDir;
            try
            {
                settings.ConfigDir = c.Root;
                // The template name is resolved against ConfigDir, which is set to the case root
                // here.
                settings.ScanImport04ScanDataTransformationMatrixPrepUpper = "prep.tm";
                File.WriteAllText(Path.Combine(c.Root, "prep.tm"), "matrix");

                var target = Copy(c, out _, out var error, out var files);

                Assert.Equal("", error);
                // The matrix copy takes the project base name with .tm and is the last entry in
                // files.
                Assert.Equal(Path.Combine(target, "P1.tm"), files.Last());
                Assert.Equal("matrix", File.ReadAllText(files.Last()));
            }
            finally
            {
                settings.ConfigDir = configDir;
                settings.ScanImport04ScanDataTransformationMatrixPrepUpper = null;
            }
        }

        [Fact]
        public void WatcherReportsACaseOnlyWhenItsFilesArePresent()
        {
            using var c = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay, "prep.stl", "antagonist.stl");
            var caseDir = Path.GetDirectoryName(c.SummaryFile);
            var project = E4DProject.Load(c.SummaryFile, MappingDB.Default);
            // Without margin_16.pts the case is not reported as present; writing the file, even
            // empty, makes the check pass.
            Assert.False(project.IsScanDataPresent(caseDir));

            c.WriteFile("margin_16.pts", "");
            Assert.True(project.IsScanDataPresent(caseDir));
        }

        /// <summary>
        /// Creates the project subfolder before copying into it; the target P1.xml gives the "P1"
        /// prefix seen on every copied name.
        /// </summary>
        private static string Copy(CaseFolder c, out bool copied, out string error, out List<string> files)
        {
            var target = Path.Combine(c.Root, "project");
            Directory.CreateDirectory(target);
            copied = c.Converter.CopyE4DProjectFilesToDentalProject(Path.Combine(target, "P1.xml"), out error, out files);
            return target;
        }
    }
}
