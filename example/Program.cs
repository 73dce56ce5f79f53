/*
 * Runs one import from the command line: it builds a converter for the given case summary with a
 * fixed practice, converts the case, and prints the status, warnings and every tooth work,
 * treatment parameter and note. It then copies the case's files into the folder of the given
 * dental project file and lists them. The exit code is 2 for a wrong argument count, 1 when
 * conversion gives no treatment, and 0 otherwise, whether or not the copy succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalConfig;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DentalObjects;
using SylaNex.E4D;

namespace ScanImport04.Example
{
    /// <summary>
    /// Plays the host program's part: converts a scanner case into a treatment and copies the
    /// case's files into a dental project folder.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <case summary file> <dental project file>");
                return 2;
            }

            // ScanImport04.config is copied beside the plug-in.
            ConfigBase.ApplicationSettings.ConfigDir = AppContext.BaseDirectory;
            // The same laboratory object is handed to Convert and hangs off the practice.
            var laboratory = new Laboratory { LaboratoryId = 1 };
            var practice = new Practice { Id = new PracticeKey { PracticeId = 1 }, Laboratory = laboratory };

            // The third argument resolves a practice; this one ignores laboratory, model and name
            // and always returns the single practice built above.
            var converter = new E4D2DentalProjectConverter(Path.GetFullPath(args[0]),
                Path.Combine(ConfigBase.ApplicationSettings.ConfigDir, "ScanImport04.config"),
                (lab, labModel, name) => practice);
            // Convert updates status and warnings through ref, so both must be initialised before
            // the call.
            var status = default(ImportStatus);
            string warnings = null;
            var treatment = converter.Convert(new LabModel(), laboratory, ref status, ref warnings);

            Console.WriteLine("Status: {0}", status);
            Console.WriteLine("Warnings: {0}", warnings);
            // Status and warnings are printed first, so a failed conversion still shows why it
            // failed.
            if (treatment == null)
                return 1;

            Console.WriteLine("Imported order id: {0}", treatment.ImportedOrderId);
            Console.WriteLine("Patient: {0}, {1}", treatment.Patient.LastName, treatment.Patient.FirstName);
            foreach (var tw in treatment.ToothList)
            {
                // A parameter that is not numeric is cast to textual, so any third parameter kind
                // would throw InvalidCastException here.
                var parameters = tw.Parameters.Select(p => p is NumericToothWorkParameter n
                    ? string.Format("{0}={1}", p.ParameterString, n.Value)
                    : Textual((TextualToothWorkParameter)p));
                Console.WriteLine("Tooth {0}: {1} in {2} [{3}]", tw.ToothId, tw.WorkTypeString, tw.MaterialString, string.Join("; ", parameters));
            }
            foreach (var tp in treatment.TreatmentParameterList)
                Console.WriteLine("Treatment parameter {0}={1}", tp.ParameterString, tp.ValueString);
            // TrimEnd drops trailing line breaks so the output ends without blank lines.
            Console.WriteLine("Notes:\n{0}", treatment.Notes.TrimEnd());

            var dentalProjectFile = Path.GetFullPath(args[1]);
            // The project's folder is created first, because the copy writes into it.
            Directory.CreateDirectory(Path.GetDirectoryName(dentalProjectFile));
            string error;
            List<string> files;
            var copied = converter.CopyE4DProjectFilesToDentalProject(dentalProjectFile, out error, out files);
            Console.WriteLine("Copied: {0}, error: '{1}'", copied, error);
            foreach (var file in files)
                Console.WriteLine("Transferred {0}", file);
            return 0;
        }

        /// <summary>
        /// Appends ", key=value" for each dependent value, for example "Design=Reduced,
        /// OcclusalContact=None".
        /// </summary>
        private static string Textual(TextualToothWorkParameter p)
        {
            var dependents = p.DependentValues.Select(d => string.Format(", {0}={1}", d.Key, d.Value));
            return string.Format("{0}={1}{2}", p.ParameterString, p.ValueString, string.Concat(dependents));
        }
    }
}
