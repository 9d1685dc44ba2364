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
            string[] patas = JFileTool.GetAllFileInFolder(strFolder, strFileType);
            string[] temp = null;
            if (patas != null)
            {
                temp = new string[patas.Length];
                for (int i = 0; i < patas.Length; i++)
                {
                    temp[i] = System.IO.Path.GetFileNameWithoutExtension(patas[i]).ToLower();
                }
            }
            //建立新的名称
            strNewName = "pattern1";
            if (patas != null)
            {
                for (int i = 1; i < 10000; i++)
                {
                    strNewName = "pattern" + i.ToString();
                    bool bfinded = false;
                    for (int j = 0; j < patas.Length; j++)
                    {
                        if (temp[j] == strNewName)
                        {
                            bfinded = true;
                            break;
                        }
                    }
                    if (!bfinded)
                        break;
                }
            }
           
            while (true)
            {
                FormInputOne ftemp = new FormInputOne();
                ftemp.m_strTitle = JLangFile.Str("INPUTNEWSERACHPATTERNNAME", "Input the new search pattern name");
                ftemp.m_strPrompt =JLangFile.Str("NAME", "Name");
                ftemp.m_strUnit = "";
                ftemp.StartPosition = FormStartPosition.CenterScreen;
                ftemp.m_strText = strNewName;
                ftemp.StartPosition = FormStartPosition.CenterScreen;
                DialogResult tResult = ftemp.ShowDialog();
                ftemp.Dispose();
                if (tResult == DialogResult.OK)
                {
                    bool bnewname = false;
                    if (patas != null)
                    {
                        for (int j = 0; j < patas.Length; j++)
                        {
                            if (temp[j] == ftemp.m_strText.ToLower())
                            {
                                bnewname = true;
                                break;
                            }
                        }
                    }
                    if (bnewname)
                    {
                        if (MessageBox.Show(JLangFile.Str("PATTERNALREADYEXIST", "The pattern already is exist,overwrite it?"), JLangFile.Str("WARNING", "Warning"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                            continue;
                    }
                    strNewName = ftemp.m_strText;

                    return;
                }
                else
                {
                    strNewName = "";
                    return;
                }
            }
        }
    }
}
