/*
 * Writes text to a file, creating the folder and any missing parents first and replacing an
 * existing file.
 */
using System.IO;

namespace CalbeNor.Tools.ConnectionGenerator
{
    public static class Utils
    {
        public static void WriteConfigFile(string path, string fileName, string content)
        {
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, fileName), content);
        }
    }
}
