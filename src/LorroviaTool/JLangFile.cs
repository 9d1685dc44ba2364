/*
 * The file is loaded once, on the first Str call, and kept for the rest of the run, so later edits
 * to it aren't seen.
 */
using System;
using System.IO;

namespace LorroviaTool
{
    /// <summary>
    /// 语言文件: 程序目录下的 Language.ini, [LANGUAGE] KEY=文字; 没有时用缺省文字
    /// </summary>
    public static class JLangFile
    {
        private static JIniFile m_LangFile;

        public static string Str(string strKey, string strDefault)
        {
            if (m_LangFile == null)
            {
                m_LangFile = new JIniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language.ini"));
                // The result is ignored: a missing file leaves an empty table, so every lookup
                // returns the default.
                m_LangFile.ReadFile();
            }
            string str = m_LangFile.Get("LANGUAGE", strKey);
            return string.IsNullOrEmpty(str) ? strDefault : str;
        }
    }
}
