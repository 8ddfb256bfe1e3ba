/*
 * Replaces a file's contents with one message followed by a newline. It can first create the
 * target directory, and it swallows file-not-found and other I/O errors.
 */
using System;
using System.IO;

namespace Evritra.Modern.Plugins.NorbeRix.Tools
{
    public class FileWriter : IFileWriter
    {
        public FileWriter(bool needTmpFile) { }

        public FileWriter() { }

        public void Write(Exception ex, string message)
        {

        }

        public void Write(string message, string fileName)
        {
            try
            {
                // Deleting first matters because FileMode.OpenOrCreate does not truncate. Writing
                // "ab" over an old "abcdef" would otherwise leave "ab" plus a newline, followed by
                // the rest of the old text.
                File.Delete(fileName);
                using (FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.WriteLine(message);
                    streamWriter.Flush();
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (IOException)
            {
                
            }
        }

        public void Write(string message, string fileName, string path)
        {
            // If the directory cannot be created, the error is swallowed. The write below then
            // fails, and an IOException from that write is caught there.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (UnauthorizedAccessException)
                {

                }
                catch (Exception)
                {

                }
            }

            var file = Path.Combine(path, fileName);
            try
            {
                File.Delete(file);
                using (FileStream fileStream = new FileStream(file, FileMode.OpenOrCreate))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.WriteLine(message);
                    streamWriter.Flush();
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (IOException)
            {

            }
        }
    }
}
