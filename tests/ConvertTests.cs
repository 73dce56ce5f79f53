/*
 * Runs whole conversions against the shipped mapping file and the stub catalogue, each case built
 * with CaseFolder. The tests cover mapped works and antagonists, hard failures, skipped teeth,
 * material fallbacks, practice custom values kept within range, textual overrides with their
 * dependent values, and patient reuse. Warnings are matched on translation keys, because the stub
 * translation returns each key followed by its arguments.
 */
using System.IO;
using System.Linq;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.DataAccess;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DentalObjects;
using Xunit;

namespace ScanImport04.Tests
{
    /// <summary>
    /// A scanner case becomes a treatment of the host.
    /// </summary>
    public class ConvertTests
    {
        [Fact]
        public void CaseWithRestorationsInOneJawGivesMappedWorksAntagonistsAndNotes()
        {
            // The declaration with using disposes the case folder at the end of the method.
            using var c = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay, "prep.stl", "antagonist.stl", "margin_16.pts");

            var t = c.Convert(out var status, out var warnings);

            Assert.Equal(ImportStatus.Consistent, status);
            Assert.Equal("", warnings.Trim());
            // Restorations come first, then one Antagonist per prepared tooth in the opposing
            // quadrant: 16 gives 46 and 15 gives 45.
            Assert.Equal(new[] { "16 Crown LithiumDisilicate", "15 Inlay Composite", "46 Antagonist Healthy", "45 Antagonist Healthy" },
                         t.ToothList.Select(tw => tw.ToothId + " " + tw.WorkTypeString + " " + tw.MaterialString));
            // The single treatment parameter is the antagonist type taken from the settings.
            Assert.Equal("AntagonistType=AntAgainstMarginScan", string.Join(";", t.TreatmentParameterList.Select(p => p.ParameterString + "=" + p.ValueString)));
            Assert.Contains("16: e.max", t.Notes);
            Assert.Contains("15: A3", t.Notes);
            // The order id is "E4D", "#", the case folder name, a dash and 14 digits.
            Assert.Matches(@"^E4D#Smith_Anna-\d{14}$", t.ImportedOrderId);
            Assert.Equal(("Smith", "Anna"), (t.Patient.LastName, t.Patient.FirstName));
        }

        [Fact]
        public void MissingCaseFileOrCorruptMappingFails()
        {
            using var c = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay);
            // Without its summary file the case fails permanently and yields no treatment.
            File.Delete(c.SummaryFile);
            Assert.Null(c.Convert(out var status, out _));
            Assert.Equal(ImportStatus.PermanentlyFailed, status);

            // Here mapping.config holds only its own name, which is not a mapping, so the
            // corrupt-mapping key starts the warnings.
            using var d = new CaseFolder(CaseFolder.PrepAndAntagonist, CaseFolder.UpperCrownAndInlay, "mapping.config");
            var converter = new SylaNex.E4D.E4D2DentalProjectConverter(d.SummaryFile, Path.Combine(Path.GetDirectoryName(d.SummaryFile), "mapping.config"));
            status = default;
            string warnings = null;
            Assert.Null(converter.Convert(new LabModel(), null, ref status, ref warnings));
            Assert.Equal(ImportStatus.PermanentlyFailed, status);
            Assert.StartsWith("ScanImport04.E4DMappingDBFileCorrupt", warnings);

            // A null summary path also fails permanently.
            var unnamed = new SylaNex.E4D.E4D2DentalProjectConverter(null, CaseFolder.MappingFile);
            status = default;
            Assert.Null(unnamed.Convert(new LabModel(), null, ref status, ref warnings));
            Assert.Equal(ImportStatus.PermanentlyFailed, status);
        }

        [Fact]
        public void UnmappedRestorationTypeSkipsTheTooth()
        {
            // ADA 5 is FDI 14. Bridge has no mapping, so tooth 14 is skipped and the status
            // becomes Inconsistent while 16 and 15 remain.
            using var c = new CaseFolder("", CaseFolder.UpperCrownAndInlay + "<tooth ada_id=\"5\" type=\"Bridge\" material=\"e.max\" />");

            var t = c.Convert(out var status, out var warnings);

            Assert.Equal(ImportStatus.Inconsistent, status);
            Assert.Equal(new[] { "16", "15" }, t.ToothList.Select(tw => tw.ToothId));
            Assert.Contains("ScanImport04.ToothSkipped: 14", warnings);

            var mapping = Path.Combine(c.Root, "mapping.config");
            // A Bridge entry with no target turns the skip into a missing-mapping warning that
            // names the tooth and the type.
            File.WriteAllText(mapping, File.ReadAllText(CaseFolder.MappingFile).Replace("<RecoTypeMappings>", "<RecoTypeMappings><RecoTypeMapping RecoTypeImport=\"Bridge\" />"));
            status = default;
            t = new SylaNex.E4D.E4D2DentalProjectConverter(c.SummaryFile, mapping).Convert(new LabModel(), null, ref status, ref warnings);
            Assert.Contains("ScanImport04.ReconstructionTypeMappingMissing: 14, Bridge", warnings);
        }

        [Fact]
        public void UnmappedMaterialFallsBackToDefaultThenFirstMaterial()
        {
            // Gold is unmapped and the inlay has no material. The crown gets Zirconia with a
            // use-default warning, and the inlay gets Composite, the first material it offers,
            // with a use-first warning.
            using var c = new CaseFolder("", "<tooth ada_id=\"3\" type=\"Crown\" material=\"Gold\" /><tooth ada_id=\"4\" type=\"Inlay\" />");

            var t = c.Convert(out var status, out var warnings);

            Assert.Equal(ImportStatus.Inconsistent, status);
            Assert.Equal("Zirconia", c.Work(t, "16").MaterialString);
            Assert.Equal("Composite", c.Work(t, "15").MaterialString);
            Assert.Contains("UseDefaultInstead", warnings);
            Assert.Contains("UseFirstAvail", warnings);

            var info = WorkParamsInfo.GetDefaultCopy();
            // With no materials left for Inlay, tooth 15 is dropped and the warning names the work
            // type.
            info.WorkTypes.Single(w => w.ShortName == "Inlay").UsedMaterials.Clear();
            c.Converter.EnforcedWorkParamsInfo = info;
            t = c.Convert(out status, out warnings);
            Assert.Equal(new[] { "16" }, t.ToothList.Select(tw => tw.ToothId));
            Assert.Contains("ScanImport04.WorkType.EmptyMaterialList: Inlay", warnings);
        }

        [Fact]
        public void PracticeCustomValueAppliesWithinTheParameterRange()
        {
            using var c = new CaseFolder("", CaseFolder.UpperCrownAndInlay);
            // CementGap 0.1 lies inside the catalogue range 0 to 0.2 and is applied.
            // MinimalThickness is a numeric-enum parameter with no range in the catalogue, so 3.0
            // is applied as well.
            var inRange = new CustomWorkDefinition { WorkType = "Crown", Material = "LithiumDisilicate", Practice = c.Practice };
            inRange.ParamList.Add(new NumericToothWorkParameter { ParameterString = "CementGap", Value = 0.1 });
            inRange.ParamList.Add(new NumericToothWorkParameter { ParameterString = "MinimalThickness", Value = 3.0 });
            var outOfRange = new CustomWorkDefinition { WorkType = "Inlay", Material = "Composite", Practice = c.Practice };
            // 0.5 exceeds the inlay's maximum of 0.2, so the catalogue value 0.08 stays.
            outOfRange.ParamList.Add(new NumericToothWorkParameter { ParameterString = "CementGap", Value = 0.5 });
            DAOFactory.CustomWorkDefinitionDAO.Add(inRange);
            DAOFactory.CustomWorkDefinitionDAO.Add(outOfRange);

            var t = c.Convert();

            Assert.Equal(0.1, Numeric(c.Work(t, "16"), "CementGap"));
            Assert.Equal(3.0, Numeric(c.Work(t, "16"), "MinimalThickness"));
            Assert.Equal(0.08, Numeric(c.Work(t, "15"), "CementGap"));

            // A new case has a new practice, so the definitions above no longer match. Custom
            // entries without values leave the catalogue's 0.05 and 0.5 in place.
            using var d = new CaseFolder("", CaseFolder.UpperCrownAndInlay);
            var noValues = new CustomWorkDefinition { WorkType = "Crown", Material = "LithiumDisilicate", Practice = d.Practice };
            noValues.ParamList.Add(new NumericToothWorkParameter { ParameterString = "CementGap" });
            noValues.ParamList.Add(new NumericToothWorkParameter { ParameterString = "MinimalThickness" });
            DAOFactory.CustomWorkDefinitionDAO.Add(noValues);
            t = d.Convert();
            Assert.Equal(0.05, Numeric(d.Work(t, "16"), "CementGap"));
            Assert.Equal(0.5, Numeric(d.Work(t, "16"), "MinimalThickness"));
        }

        [Fact]
        public void MappingOverwritesTextualParameterAndItsDependentValue()
        {
            using var c = new CaseFolder("", CaseFolder.UpperCrownAndInlay);

            var t = c.Convert();

            // The mapping sets the inlay's Design to Reduced and its dependent OcclusalContact to
            // None, replacing the catalogue's Light. The crown keeps Anatomic with Normal.
            var inlayDesign = c.Work(t, "15").GetTextualParameter("Design");
            Assert.Equal("Reduced", inlayDesign.ValueString);
            Assert.Equal("None", inlayDesign.DependentValues["OcclusalContact"]);
            var crownDesign = c.Work(t, "16").GetTextualParameter("Design");
            Assert.Equal("Anatomic", crownDesign.ValueString);
            Assert.Equal("Normal", crownDesign.DependentValues["OcclusalContact"]);
        }

        [Fact]
        public void PatientIsReusedOnlyWhenExactlyOneMatches()
        {
            using var c = new CaseFolder("", CaseFolder.UpperCrownAndInlay);
            // A stored "SMITH, anna" matches the case's Smith, Anna, so the name comparison
            // ignores case, and the single match is reused.
            var known = new Patient { LastName = "SMITH", FirstName = "anna", Practice = c.Practice };
            DAOFactory.PatientDAO.Add(known);
            Assert.Same(known, c.Convert().Patient);

            // With two matches neither is reused; a new patient is built from the case's names and
            // the practice.
            DAOFactory.PatientDAO.Add(new Patient { LastName = "Smith", FirstName = "Anna", Practice = c.Practice });
            var patient = c.Convert().Patient;
            Assert.NotSame(known, patient);
            Assert.Equal(("Smith", "Anna", c.Practice), (patient.LastName, patient.FirstName, patient.Practice));
        }

        /// <summary>
        /// Single throws unless the work has exactly one numeric parameter of that name.
        /// </summary>
        private static double? Numeric(ToothWork work, string name)
        {
            return work.Parameters.OfType<NumericToothWorkParameter>().Single(p => p.ParameterString == name).Value;
        }
    }
}
