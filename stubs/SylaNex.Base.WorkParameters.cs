// Stands in for the host program: its work-type catalogue and the DAO over it.
using System;
using System.Collections.Generic;
using System.Linq;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;

namespace SylaNex.Base.WorkParameters.DAO
{
    public class DAOFactory
    {
        public WorkTypeDAO WorkTypeDAO { get; private set; }

        public static DAOFactory CreateFromWorkParams(WorkParamsInfo info)
        {
            return new DAOFactory { WorkTypeDAO = new WorkTypeDAO(info) };
        }
    }

    public class WorkTypeDAO
    {
        private readonly WorkParamsInfo _info;

        public WorkTypeDAO(WorkParamsInfo info)
        {
            _info = info;
        }

        /// <summary>
        /// Null when the catalogue has no work type of that short name.
        /// </summary>
        public WorkType GetItem(string shortName)
        {
            return _info.WorkTypes.FirstOrDefault(wt => wt.ShortName == shortName);
        }
    }
}

namespace SylaNex.Base.WorkParameters.Model
{
    /// <summary>
    /// The catalogue of work types the lab offers.
    /// </summary>
    public class WorkParamsInfo : ICloneable
    {
        public List<WorkType> WorkTypes { get; set; } = new List<WorkType>();

        public object Clone()
        {
            return new WorkParamsInfo { WorkTypes = new List<WorkType>(WorkTypes) };
        }

        /// <summary>
        /// A small catalogue that agrees with the shipped ScanImport04.config.
        /// </summary>
        public static WorkParamsInfo GetDefaultCopy()
        {
            var healthy = new Material { ShortName = "Healthy" };
            var zirconia = new Material { ShortName = "Zirconia" };
            zirconia.MaterialParameters.Add(new MaterialParameter { DefaultValue = "HighTranslucent" });
            var lithiumDisilicate = new Material { ShortName = "LithiumDisilicate" };
            var composite = new Material { ShortName = "Composite" };

            var antagonist = Work("Antagonist", "Antagonist", healthy);

            var crown = Work("Crown", "Full crown", zirconia, lithiumDisilicate);
            crown.NumericParams.Add(new NumericWorkTypeParameter { ShortName = "CementGap", Value = 0.05, MinValue = 0.0, MaxValue = 0.2 });
            crown.NumericEnumParams.Add(new NumericEnumWorkTypeParameter { ShortName = "MinimalThickness", Value = 0.5 });
            crown.TextualParams.Add(Design());

            var inlay = Work("Inlay", "Inlay", composite, lithiumDisilicate);
            inlay.NumericParams.Add(new NumericWorkTypeParameter { ShortName = "CementGap", Value = 0.08, MinValue = 0.0, MaxValue = 0.2 });
            inlay.TextualParams.Add(Design());

            var info = new WorkParamsInfo();
            info.WorkTypes.AddRange(new[] { antagonist, crown, inlay });
            return info;
        }

        private static WorkType Work(string shortName, string workName, params Material[] materials)
        {
            var workType = new WorkType { ShortName = shortName, WorkName = workName };
            workType.UsedMaterials.AddRange(materials.Select(m => new UsedMaterial { Material = m }));
            return workType;
        }

        /// <summary>
        /// A design whose values each set the occlusal contact that depends on it.
        /// </summary>
        private static TextualWorkTypeParameter Design()
        {
            var anatomic = new TextualParameterValue { ShortName = "Anatomic" };
            anatomic.DependentValues["OcclusalContact"] = "Normal";
            var reduced = new TextualParameterValue { ShortName = "Reduced" };
            reduced.DependentValues["OcclusalContact"] = "Light";
            var design = new TextualWorkTypeParameter { ShortName = "Design", Value = anatomic };
            design.ParameterList.AddRange(new[] { anatomic, reduced });
            return design;
        }
    }

    public class WorkType
    {
        public string ShortName { get; set; }

        public string WorkName { get; set; }

        public List<UsedMaterial> UsedMaterials { get; } = new List<UsedMaterial>();

        public List<NumericWorkTypeParameter> NumericParams { get; } = new List<NumericWorkTypeParameter>();

        public List<NumericEnumWorkTypeParameter> NumericEnumParams { get; } = new List<NumericEnumWorkTypeParameter>();

        public List<TextualWorkTypeParameter> TextualParams { get; } = new List<TextualWorkTypeParameter>();

        /// <summary>
        /// Null when the work type is not offered in that material.
        /// </summary>
        public WorkDefinition GetWorkDefinition(string material)
        {
            var used = UsedMaterials.FirstOrDefault(um => um.Material.ShortName == material);
            return used == null ? null : new WorkDefinition { WorkType = this, Material = used.Material };
        }
    }

    /// <summary>
    /// A work type in one material. The parameters are those of the work type; the flag of the
    /// getters asks for hidden parameters as well, and the catalogue has none.
    /// </summary>
    public class WorkDefinition
    {
        public WorkType WorkType { get; set; }

        public Material Material { get; set; }

        public IEnumerable<NumericWorkTypeParameter> GetNumericParams(bool includeHidden)
        {
            return WorkType.NumericParams;
        }

        public IEnumerable<NumericEnumWorkTypeParameter> GetNumericEnumParams(bool includeHidden)
        {
            return WorkType.NumericEnumParams;
        }

        public IEnumerable<TextualWorkTypeParameter> GetTextualParams(bool includeHidden)
        {
            return WorkType.TextualParams;
        }
    }
}

namespace SylaNex.Base.WorkParameters.Model.Materials
{
    public class Material
    {
        public string ShortName { get; set; }

        public List<MaterialParameter> MaterialParameters { get; } = new List<MaterialParameter>();
    }

    public class MaterialParameter
    {
        public string DefaultValue { get; set; }
    }

    public class UsedMaterial
    {
        public Material Material { get; set; }
    }
}

namespace SylaNex.Base.WorkParameters.Model.Treatment.Parameters
{
    public class NumericWorkTypeParameter
    {
        public string ShortName { get; set; }

        public double? Value { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }
    }

    public class NumericEnumWorkTypeParameter
    {
        public string ShortName { get; set; }

        public double? Value { get; set; }
    }

    public class TextualWorkTypeParameter
    {
        public string ShortName { get; set; }

        public TextualParameterValue Value { get; set; }

        public List<TextualParameterValue> ParameterList { get; } = new List<TextualParameterValue>();
    }

    /// <summary>
    /// One choice of a textual parameter, with the values it sets for the parameters that depend on it.
    /// </summary>
    public class TextualParameterValue
    {
        public string ShortName { get; set; }

        public Dictionary<string, string> DependentValues { get; } = new Dictionary<string, string>();
    }
}
