using System.Diagnostics;
using System.IO;

namespace CyneVik;

public class FileVersionHelper
{
    public static string GetFileVersion(string path)
    {
        if (File.Exists(path))
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
            return versionInfo.FileVersion;
        }
        else
        {
            return "0.0.0.0";
        }
    }
}
