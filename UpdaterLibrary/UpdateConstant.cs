/*
 * Static defaults for the update server's base address and the name of the executable to start.
 */
namespace UpdaterLibrary
{
    public class UpdateConstant
    {
        public static string RootUrl = "https://downloads.example/App";
        public static string StartApp = "易控.exe";
    }
}
