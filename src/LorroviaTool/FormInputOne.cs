/*
 * A one-line text input dialog built without a designer: the caller sets the public fields, shows
 * the form, then reads m_strText and checks DialogResult to tell OK from Cancel.
 */
using System;
using System.Windows.Forms;

namespace LorroviaTool
{
    /// <summary>
    /// 输入一个值的对话框
    /// </summary>
    public class FormInputOne : Form
    {
        public string m_strTitle = "";
        public string m_strPrompt = "";
        public string m_strUnit = "";
        public string m_strText = "";

        private TextBox m_textBox = new TextBox();

        public FormInputOne()
        {
            Label labelPrompt = new Label() { Name = "labelPrompt", Left = 10, Top = 14, Width = 80 };
            Label labelUnit = new Label() { Name = "labelUnit", Left = 300, Top = 14, Width = 60 };
            m_textBox.SetBounds(95, 10, 200, 24);
            Button buttonOK = new Button() { Text = "OK", DialogResult = DialogResult.OK, Left = 130, Top = 45 };
            Button buttonCancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 220, Top = 45 };
            ClientSize = new System.Drawing.Size(370, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            Controls.AddRange(new Control[] { labelPrompt, labelUnit, m_textBox, buttonOK, buttonCancel });
            // The fields are copied into the controls when the form loads, so changes made after
            // it is shown don't appear.
            Load += (s, e) =>
            {
                Text = m_strTitle;
                labelPrompt.Text = m_strPrompt;
                labelUnit.Text = m_strUnit;
                m_textBox.Text = m_strText;
            };
            // Runs on every close, whether by OK, Cancel or the close box, so m_strText holds the
            // edited text even when the user cancels.
            FormClosing += (s, e) => m_strText = m_textBox.Text;
        }
    }
}
