/*
 * Lists the reconstruction kinds; Unknown comes first, so it is the enum's default value.
 */
namespace SylaNex.E4D.Model.Mappings
{
    public enum ReconstructionType { Unknown, Healthy, BiteSplint };
}
