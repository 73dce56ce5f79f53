/*
 * Declares a contract for converting one named input file into another named output file.
 */
namespace SylaNex.E4D.Model
{
    public interface IFileFormatConverter
    {
        void Convert(string inputFileName, string outputFileName);
    }
}
