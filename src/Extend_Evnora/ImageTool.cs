/*
 * Picks a name for a new search pattern file. It makes sure the folder exists and proposes the
 * lowest "patternN" name that no existing file of the given type uses. The user can then confirm
 * or edit the name in an input dialog. Names are compared in lower case, and a clash with an
 * existing file asks whether to overwrite it. The chosen name, or an empty string on cancel, comes
 * back through the ref parameter.
 */
using System;
using System.Windows.Forms;
using LorroviaTool;
using System.IO;
namespace PelviLio.Extend_Evnora
{
    public class ImageTool
    {
        /// <summary>
        /// 创建一个新的搜索模板
        /// </summary>
        /// <param name="strFolder"></param>
        /// <param name="strFileType"></param>
        /// <param name="strNewName"></param>
        public static void GetNewModelName(string strFolder, string strFileType, ref string strNewName)
        {
            //创建文件夹
            JFileTool.IsFolderExistOrCreate(strFolder, true);
            //查找文件
            string[] patternFiles = JFileTool.GetAllFileInFolder(strFolder, strFileType);
            string[] lowerNames = null;
            if (patternFiles != null)
            {
                lowerNames = new string[patternFiles.Length];
                for (int i = 0; i < patternFiles.Length; i++)
                {
                    // Base names are lowered once here, so both the proposal loop and the dialog
                    // check compare without regard to case; e.g. a file named Pattern2 becomes
                    // "pattern2".
                    lowerNames[i] = System.IO.Path.GetFileNameWithoutExtension(patternFiles[i]).ToLower();
                }
            }
            //建立新的名称
            strNewName = "pattern1";
            if (patternFiles != null)
            {
                // Tries pattern1, pattern2, ... and stops at the first candidate no file uses, so
                // files pattern1 and pattern2 lead to "pattern3". If 1 to 9999 are all taken, the
                // proposal stays "pattern9999".
                for (int i = 1; i < 10000; i++)
                {
                    strNewName = "pattern" + i.ToString();
                    bool bfinded = false;
                    for (int j = 0; j < patternFiles.Length; j++)
                    {
                        if (lowerNames[j] == strNewName)
                        {
                            bfinded = true;
                            break;
                        }
                    }
                    if (!bfinded)
                        break;
                }
            }
           
            // Reopens the dialog until the user either accepts a name that is new, agrees to
            // overwrite an existing one, or cancels.
            while (true)
            {
                FormInputOne ftemp = new FormInputOne();
                ftemp.m_strTitle = JLangFile.Str("INPUTNEWSERACHPATTERNNAME", "Input the new search pattern name");
                ftemp.m_strPrompt =JLangFile.Str("NAME", "Name");
                ftemp.m_strUnit = "";
                ftemp.StartPosition = FormStartPosition.CenterScreen;
                // After a declined overwrite, the dialog opens again with the same proposed name,
                // not with the text just typed.
                ftemp.m_strText = strNewName;
                DialogResult tResult = ftemp.ShowDialog();
                ftemp.Dispose();
                if (tResult == DialogResult.OK)
                {
                    bool bNameExists = false;
                    if (patternFiles != null)
                    {
                        for (int j = 0; j < patternFiles.Length; j++)
                        {
                            // The typed text is lowered only for this comparison; the name
                            // returned keeps the case the user typed.
                            if (lowerNames[j] == ftemp.m_strText.ToLower())
                            {
                                bNameExists = true;
                                break;
                            }
                        }
                    }
                    if (bNameExists)
                    {
                        if (MessageBox.Show(JLangFile.Str("PATTERNALREADYEXIST", "The pattern already is exist,overwrite it?"), JLangFile.Str("WARNING", "Warning"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                            continue;
                    }
                    strNewName = ftemp.m_strText;

                    return;
                }
                else
                {
                    // Any dialog result other than OK returns an empty name.
                    strNewName = "";
                    return;
                }
            }
        }
    }
}
