/*
 * Reads a whole file into a string, letting StreamReader detect the encoding from a byte order
 * mark. It returns an empty string instead of throwing when the file is missing or another I/O
 * error occurs.
 */
using System.IO;

namespace Evritra.Modern.Plugins.NorbeRix.Tools
{
    public class FileReader : IFileReader
    {
        public FileReader() { }
        public string ReadFile(string filePath, bool flag)
        {
            var str = "";
            try
            {
                using (StreamReader streamReader = new StreamReader(filePath, true))
                {
                    str = streamReader.ReadToEnd();
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (IOException)
            {

            }
            return str;
        }
    }
}
