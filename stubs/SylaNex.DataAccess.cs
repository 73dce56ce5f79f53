// Stands in for the host program: its data access, as in-memory stores the host fills, and the
// treatment model the plug-in builds.
using System;
using System.Collections.Generic;
using System.Linq;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.DataAccess.Model.Treatment.MaterialParameters;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.TreatmentParameters;

namespace SylaNex.DataAccess
{
    public static class DAOFactory
    {
        public static CustomWorkDefinitionDAO CustomWorkDefinitionDAO { get; } = new CustomWorkDefinitionDAO();

        public static PatientDAO PatientDAO { get; } = new PatientDAO();
    }

    /// <summary>
    /// The work definitions that practices have customized.
    /// </summary>
    public class CustomWorkDefinitionDAO
    {
        private readonly List<CustomWorkDefinition> _items = new List<CustomWorkDefinition>();

        public void Add(CustomWorkDefinition customWorkDefinition)
        {
            _items.Add(customWorkDefinition);
        }

        /// <summary>
        /// Null when the practice has not customized that work type in that material.
        /// </summary>
        public CustomWorkDefinition GetCustomWorkDefinition(string workType, string material, Practice practice)
        {
            return _items.FirstOrDefault(c => c.WorkType == workType && c.Material == material && c.Practice.Id.PracticeId == practice.Id.PracticeId);
        }
    }

    public class PatientDAO
    {
        private readonly List<Patient> _items = new List<Patient>();

        public void Add(Patient patient)
        {
            _items.Add(patient);
        }

        public List<Patient> GetPatientList(int practiceId, int laboratoryId)
        {
            return _items.Where(p => p.Practice.Id.PracticeId == practiceId && p.Practice.Laboratory.LaboratoryId == laboratoryId).ToList();
        }
    }
}

namespace SylaNex.DataAccess.Model
{
    public class Laboratory
    {
        public int LaboratoryId { get; set; }
    }

    public class LabModel
    {
    }

    public class PracticeKey
    {
        public int PracticeId { get; set; }
    }

    public class Practice
    {
        public PracticeKey Id { get; set; }

        public Laboratory Laboratory { get; set; }
    }

    public class Patient
    {
        public string LastName { get; set; }

        public string FirstName { get; set; }

        public Practice Practice { get; set; }
    }
}

namespace SylaNex.DataAccess.Model.Treatment
{
    public class Treatment
    {
        public Guid ProjectGUID { get; set; }

        public WorkParamsInfo WorkParamsInfo { get; set; }

        public Practice Practice { get; set; }

        public Patient Patient { get; set; }

        public List<ToothWork> ToothList { get; set; } = new List<ToothWork>();

        public List<ValuedTextualTreatmentParameter> TreatmentParameterList { get; set; } = new List<ValuedTextualTreatmentParameter>();

        public string ImportedOrderId { get; set; }

        public string ImportDebugInformation { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// A tooth holds one work: the new one takes the place of any work on the same tooth.
        /// </summary>
        public void ReplaceToothWork(ToothWork toothWork)
        {
            ToothList.RemoveAll(tw => tw.ToothId == toothWork.ToothId);
            ToothList.Add(toothWork);
        }

        public bool ContainsTreatmentParam(string shortName)
        {
            return TreatmentParameterList.Any(tp => tp.ShortName == shortName);
        }

        /// <summary>
        /// The host refreshes its views of the work parameters here; the stand-in has none.
        /// </summary>
        public void UpdateWorkParams()
        {
        }
    }

    public class ToothWork
    {
        public string WorkTypeString { get; set; }

        public string MaterialString { get; set; }

        public string ToothId { get; set; }

        public bool IsOldWork { get; set; }

        public List<ToothWorkParameter> Parameters { get; } = new List<ToothWorkParameter>();

        public List<ValuedTextualMaterialParameter> MaterialParameterList { get; } = new List<ValuedTextualMaterialParameter>();

        public void AddItem(ToothWorkParameter parameter)
        {
            Parameters.Add(parameter);
        }

        public TextualToothWorkParameter GetTextualParameter(string shortName)
        {
            return Parameters.OfType<TextualToothWorkParameter>().FirstOrDefault(p => p.ParameterString == shortName);
        }
    }

    /// <summary>
    /// A practice's own values for a work type in one material.
    /// </summary>
    public class CustomWorkDefinition
    {
        public string WorkType { get; set; }

        public string Material { get; set; }

        public Practice Practice { get; set; }

        public List<NumericToothWorkParameter> ParamList { get; } = new List<NumericToothWorkParameter>();

        public static NumericToothWorkParameter FindNumericParameter(string shortName, List<NumericToothWorkParameter> paramList)
        {
            return paramList.FirstOrDefault(p => p.ParameterString == shortName);
        }
    }
}

namespace SylaNex.DataAccess.Model.Treatment.Parameters
{
    public abstract class ToothWorkParameter
    {
        public string ParameterString { get; set; }
    }

    public class NumericToothWorkParameter : ToothWorkParameter
    {
        public double? Value { get; set; }
    }

    public class TextualToothWorkParameter : ToothWorkParameter
    {
        public string ValueString { get; set; }

        /// <summary>
        /// The values this choice sets for the parameters that depend on it.
        /// </summary>
        public Dictionary<string, string> DependentValues { get; } = new Dictionary<string, string>();
    }
}

namespace SylaNex.DataAccess.Model.Treatment.MaterialParameters
{
    public class ValuedTextualMaterialParameter
    {
        public MaterialParameter Parameter { get; set; }

        public string Value { get; set; }
    }
}

namespace SylaNex.DataAccess.Model.Treatment.TreatmentParameters
{
    public class ValuedTextualTreatmentParameter
    {
        public string ParameterString { get; set; }

        public string ValueString { get; set; }

        public string ShortName
        {
            get { return ParameterString; }
        }
    }
}
