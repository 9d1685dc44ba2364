/*
 * Keeps named groups of doubles, one value per type name in m_strTypeList order, with
 * m_dInitialValue filling any value that a caller or file leaves out. m_GroupList holds the group
 * order used for listing and saving, and m_Groups maps each name to its array; every method that
 * adds or removes a group updates both. LoadParamFile reads groups through JIniFile and remembers
 * the file name, and SaveParamFile writes to that name or to one set through CurrentFileName.
 * InitialData replaces the type names and clears all groups, because stored arrays are sized to
 * the old list.
 */
using System;
using System.Collections.Generic;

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
            // Defaults are all zero until InitialData supplies values.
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
            // Copies only as many values as both arrays hold: with three type names and values {1,
            // 2}, the third default stays 0, and any extra values are dropped.
            Array.Copy(dValue, m_dInitialValue, Math.Min(dValue.Length, m_dInitialValue.Length));
            m_GroupList.Clear();
            m_Groups.Clear();
        }

        /// <summary>
        /// 读取参数文件, 文件不存在返回false
        /// </summary>
        public bool LoadParamFile(string strFileName)
        {
            JIniFile ini = new JIniFile(strFileName);
            if (!ini.ReadFile())
                return false;
            // Group order follows the section order in the file; keys that come before any
            // [section] line land in a group whose name is the empty string.
            m_GroupList = new List<string>(ini.SectionNames());
            m_Groups.Clear();
            foreach (string strGroup in m_GroupList)
            {
                // A fresh clone per group keeps groups from sharing one array and lets keys absent
                // from the file keep their default.
                double[] data = (double[])m_dInitialValue.Clone();
                for (int i = 0; i < m_strTypeList.Length; i++)
                {
                    // Presence is checked first because GetValueF returns 0 for a missing key,
                    // which would overwrite the default; a key that is present but not a number
                    // still gives 0.
                    if (!string.IsNullOrEmpty(ini.Get(strGroup, m_strTypeList[i])))
                        data[i] = ini.GetValueF(strGroup, m_strTypeList[i]);
                }
                m_Groups[strGroup] = data;
            }
            // The name is kept only when the read succeeds.
            m_strFileName = strFileName;
            return true;
        }

        /// <summary>
        /// 保存到参数文件
        /// </summary>
        public bool SaveParamFile()
        {
            // This JIniFile is never read, so the written file holds only these groups and type
            // names; other sections or keys in an existing file are not kept.
            JIniFile ini = new JIniFile(m_strFileName);
            foreach (string strGroup in m_GroupList)
            {
                for (int i = 0; i < m_strTypeList.Length; i++)
                    ini.SetValueF(strGroup, m_strTypeList[i], m_Groups[strGroup][i]);
            }
            return ini.WriteFile();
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
            // The order list changes only when the group existed.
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
