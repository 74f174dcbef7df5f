// Stand-in for the processor's file system (namespace Crestron.SimplSharp.CrestronIO): processor
// paths such as /user/... are files under the folder that CRESTRON_FILES_DIR names.
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(StandInSettings.MapPath(path));
        }

        public static string ReadToEnd(string path, Encoding encoding)
        {
            return System.IO.File.ReadAllText(StandInSettings.MapPath(path), encoding);
        }

        public static void WriteAllText(string path, string contents, Encoding encoding)
        {
            string local = StandInSettings.MapPath(path);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local));
            System.IO.File.WriteAllText(local, contents, encoding);
        }
    }
}
