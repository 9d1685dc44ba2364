/*
 * Holds an ini file in memory as ordered sections of ordered key/value strings and writes it back
 * in the same order. ReadFile parses lines through SetValue; the getters look values up and parse
 * them; the setters format values and call SetValue. Only SetValue adds sections, which keeps
 * m_SectionList and m_Sections in step. Nothing reaches disk until WriteFile, which writes every
 * section and key. Files are read and written as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorroviaTool
{
    /// <summary>
    /// ini文件: [SECTION] KEY=VALUE
    /// </summary>
    public class JIniFile
    {
        private string m_strFileName;
        private List<string> m_SectionList = new List<string>();
        /// <summary>
        /// A list of pairs rather than a dictionary keeps each section's keys in file order for
        /// WriteFile.
        /// </summary>
        private Dictionary<string, List<KeyValuePair<string, string>>> m_Sections = new Dictionary<string, List<KeyValuePair<string, string>>>();

        public JIniFile(string strFileName)
        {
            m_strFileName = strFileName;
        }

        public bool ReadFile()
        {
            // Cleared before the existence check, so a failed read leaves the object empty.
            m_SectionList.Clear();
            m_Sections.Clear();
            if (!File.Exists(m_strFileName))
            {
                return false;
            }
            // Keys before the first header go into the section whose name is the empty string.
            string strSection = "";
            foreach (string line in File.ReadAllLines(m_strFileName, Encoding.UTF8))
            {
                string s = line.Trim();
                if (s.StartsWith("[") && s.EndsWith("]"))
                {
                    // A header repeated later adds to the existing section, and a repeated key
                    // keeps the last value read.
                    strSection = s.Substring(1, s.Length - 2);
                    continue;
                }
                int n = s.IndexOf('=');
                // Lines without '=' (blank or comment lines) and lines that start with '=' are
                // skipped. For "Gain = 1.5" the key is "Gain" and the value " 1.5" keeps its
                // leading space, which the number and bool parsers accept.
                if (n > 0)
                {
                    SetValue(strSection, s.Substring(0, n).Trim(), s.Substring(n + 1));
                }
            }
            return true;
        }

        public bool WriteFile()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string strSection in m_SectionList)
                {
                    sb.Append("[").Append(strSection).AppendLine("]");
                    foreach (KeyValuePair<string, string> kv in m_Sections[strSection])
                    {
                        sb.Append(kv.Key).Append("=").AppendLine(kv.Value);
                    }
                }
                File.WriteAllText(m_strFileName, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string[] SectionNames()
        {
            return m_SectionList.ToArray();
        }

        public string Get(string strSection, string strKey)
        {
            List<KeyValuePair<string, string>> keys;
            // Section and key names match case-sensitively.
            if (m_Sections.TryGetValue(strSection, out keys))
            {
                foreach (KeyValuePair<string, string> kv in keys)
                {
                    if (kv.Key == strKey)
                        return kv.Value;
                }
            }
            return null;
        }

        public string GetValue(string strSection, string strKey)
        {
            return Get(strSection, strKey);
        }

        public int GetValueI(string strSection, string strKey)
        {
            int n = 0;
            // A missing key, or text that doesn't parse in the current culture, gives 0.
            int.TryParse(Get(strSection, strKey), out n);
            return n;
        }

        public double GetValueF(string strSection, string strKey)
        {
            double d = 0;
            double.TryParse(Get(strSection, strKey), out d);
            return d;
        }

        public bool GetValueB(string strSection, string strKey)
        {
            bool b = false;
            // Accepts "True" or "false" in any letter case; anything else gives false.
            bool.TryParse(Get(strSection, strKey), out b);
            return b;
        }

        public void SetValue(string strSection, string strKey, string strValue)
        {
            List<KeyValuePair<string, string>> keys;
            if (!m_Sections.TryGetValue(strSection, out keys))
            {
                keys = new List<KeyValuePair<string, string>>();
                m_Sections[strSection] = keys;
                m_SectionList.Add(strSection);
            }
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i].Key == strKey)
                {
                    keys[i] = new KeyValuePair<string, string>(strKey, strValue);
                    return;
                }
            }
            keys.Add(new KeyValuePair<string, string>(strKey, strValue));
        }

        public void SetValueI(string strSection, string strKey, int nValue)
        {
            SetValue(strSection, strKey, nValue.ToString());
        }

        public void SetValueF(string strSection, string strKey, double dValue)
        {
            // "R" writes a form that parses back to the same double, in the current culture's
            // number format.
            SetValue(strSection, strKey, dValue.ToString("R"));
        }

        public void SetValueB(string strSection, string strKey, bool bValue)
        {
            // Writes "True" or "False", which GetValueB reads back.
            SetValue(strSection, strKey, bValue.ToString());
        }
    }
}
