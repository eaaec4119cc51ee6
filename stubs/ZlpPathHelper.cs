// Stand-in for ZetaLongPaths.ZlpPathHelper (ZetaLongPaths is not served): hands on to System.IO.Path.
namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }
    }
}
