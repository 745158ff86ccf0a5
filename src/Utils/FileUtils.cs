using System.IO;

namespace MediaManager.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// The name by which MediaFile.PictureNames lists one picture: a URL as it is, a local file by its full path.
        /// </summary>
        public static string getPictureNameTag(string path, bool isUrl)
        {
            return isUrl ? path : Path.GetFullPath(path);
        }
    }
}
