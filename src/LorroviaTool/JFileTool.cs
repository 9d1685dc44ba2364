/*
 * Folder checks and file listing over System.IO; both methods first test whether the folder
 * exists.
 */
using System.IO;

namespace LorroviaTool
{
    /// <summary>
    /// 文件与文件夹工具
    /// </summary>
    public static class JFileTool
    {
        public static bool IsFolderExistOrCreate(string strFolder, bool bCreate)
        {
            if (Directory.Exists(strFolder))
                return true;
            if (!bCreate)
                return false;
            // CreateDirectory also creates any missing parent folders.
            Directory.CreateDirectory(strFolder);
            return true;
        }

        /// <summary>
        /// 文件夹中所有该类型的文件(strFileType: "bmp" 或 ".bmp"), 没有时返回null
        /// </summary>
        public static string[] GetAllFileInFolder(string strFolder, string strFileType)
        {
            if (!Directory.Exists(strFolder))
                return null;
            // TrimStart drops leading '*' and '.', so "bmp", ".bmp" and "*.bmp" all search with
            // the pattern "*.bmp", in the top folder only.
            string[] files = Directory.GetFiles(strFolder, "*." + strFileType.TrimStart('*', '.'));
            return files.Length > 0 ? files : null;
        }
    }
}
