/*
 * Offers three Write overloads: an exception with a message, or a message with a file name and an
 * optional path.
 */
namespace Evritra.Modern.Plugins.NorbeRix.Tools
{
    internal interface IFileWriter
    {
        void Write(System.Exception ex, string message);

        void Write(string message, string fileName);

        void Write(string message, string fileName, string path);
    }
}
