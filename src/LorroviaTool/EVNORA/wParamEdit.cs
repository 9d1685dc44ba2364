using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LorroviaTool.EVNORA
{
    /// <summary>
    /// 参数组编辑: 按组名保存一组数值(以类型名为键), 参数文件中一组一节
    /// [组名]
    /// 类型名=数值
    /// </summary>
    public class wParamEdit
    {
        private string[] m_strTypeList;
        private double[] m_dInitialValue;
        private List<string> m_GroupList = new List<string>();
        private Dictionary<string, double[]> m_Groups = new Dictionary<string, double[]>();
        private string m_strFileName;

        public wParamEdit(string[] strTypeList)
        {
            m_strTypeList = strTypeList;
            m_dInitialValue = new double[strTypeList.Length];
        }

        /// <summary>
        /// 参数文件名
        /// </summary>
        public string CurrentFileName
        {
            set { m_strFileName = value; }
        }

        /// <summary>
        /// 初始化: 类型名及其初始值, 清空所有参数组
        /// </summary>
        public void InitialData(string[] strTypeList, double[] dValue)
        {
            m_strTypeList = strTypeList;
            m_dInitialValue = new double[strTypeList.Length];
            Array.Copy(dValue, m_dInitialValue, Math.Min(dValue.Length, m_dInitialValue.Length));
            m_GroupList.Clear();
            m_Groups.Clear();
        }

        /// <summary>
        /// 读取参数文件, 文件不存在或读取失败返回false
        /// </summary>
        public bool LoadParamFile(string strFileName)
        {
            if (!File.Exists(strFileName))
                return false;
            try
            {
                List<string> GroupList = new List<string>();
                Dictionary<string, double[]> Groups = new Dictionary<string, double[]>();
                double[] data = null;
                foreach (string line in File.ReadAllLines(strFileName, Encoding.UTF8))
                {
                    string s = line.Trim();
                    if (s.StartsWith("[") && s.EndsWith("]"))
                    {
                        string strGroup = s.Substring(1, s.Length - 2);
                        data = (double[])m_dInitialValue.Clone();
                        if (!Groups.ContainsKey(strGroup))
                            GroupList.Add(strGroup);
                        Groups[strGroup] = data;
                        continue;
                    }
                    int n = s.IndexOf('=');
                    if (data == null || n <= 0)
                        continue;
                    int nIndex = Array.IndexOf(m_strTypeList, s.Substring(0, n).Trim());
                    if (nIndex >= 0)
                        data[nIndex] = double.Parse(s.Substring(n + 1), CultureInfo.InvariantCulture);
                }
                m_GroupList = GroupList;
                m_Groups = Groups;
                m_strFileName = strFileName;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 保存到参数文件
        /// </summary>
        public bool SaveParamFile()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string strGroup in m_GroupList)
                {
                    sb.Append("[").Append(strGroup).AppendLine("]");
                    double[] data = m_Groups[strGroup];
                    for (int i = 0; i < m_strTypeList.Length; i++)
                        sb.Append(m_strTypeList[i]).Append("=").AppendLine(data[i].ToString("R", CultureInfo.InvariantCulture));
                }
                File.WriteAllText(m_strFileName, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 所有参数组名
        /// </summary>
        public string[] GroupNameList()
        {
            return m_GroupList.ToArray();
        }

        /// <summary>
        /// 新建或替换参数组, 数值按类型名的顺序, 缺少的取初始值
        /// </summary>
        public void BuildParamData(string strGroup, double[] dValue)
        {
            double[] data = (double[])m_dInitialValue.Clone();
            Array.Copy(dValue, data, Math.Min(dValue.Length, data.Length));
            if (!m_Groups.ContainsKey(strGroup))
                m_GroupList.Add(strGroup);
            m_Groups[strGroup] = data;
        }

        /// <summary>
        /// 删除参数组
        /// </summary>
        public void DeleteParamData(string strGroup)
        {
            if (m_Groups.Remove(strGroup))
                m_GroupList.Remove(strGroup);
        }

        /// <summary>
        /// 参数组的数值, 以类型名为键; 没有该组返回null
        /// </summary>
        public Dictionary<string, double> GetDatabyKey(string strGroup)
        {
            double[] data;
            if (!m_Groups.TryGetValue(strGroup, out data))
                return null;
            Dictionary<string, double> ParamList = new Dictionary<string, double>();
            for (int i = 0; i < m_strTypeList.Length; i++)
                ParamList[m_strTypeList[i]] = data[i];
            return ParamList;
        }
    }
}
