/*
 * Reads the file at a path and returns its text as a string.
 */
namespace Evritra.Modern.Plugins.NorbeRix.Tools
{
    public interface IFileReader
    {
        string ReadFile(string filePath, bool flag);
    }
}
