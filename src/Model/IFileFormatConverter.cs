/*
 * Declares a single operation that converts an input file into an output file.
 */
namespace SylaNex.E4D.Model
{
    public interface IFileFormatConverter
    {
        void Convert(string inputFileName, string outputFileName);
    }
}
