/*
 * Dialog that edits a QilCamera's mirroring, light, contrast and exposure. The Camera setter
 * copies the camera's values into the controls while m_bLoading is set. After that, every control
 * change writes only the changed property straight to the camera through OnValueChanged. OK and
 * Cancel only set DialogResult, so Camera should be assigned before the dialog is shown.
 */
using System;
using System.Windows.Forms;

namespace PelviLio
{
    /// <summary>
    /// 相机参数对话框: 镜像 X/Y, 亮度, 对比度, 曝光, 改动即时写入相机; 取消时由 QilCamera.FormCameraParam() 恢复
    /// </summary>
    public class FormCameraParam : Form
    {
        private QilCamera m_camera = null;
        /// <summary>
        /// True only while the Camera setter fills the controls, so OnValueChanged ignores the
        /// events those assignments raise instead of writing the same values back.
        /// </summary>
        private bool m_bLoading = false;

        private CheckBox m_checkMirrorX = new CheckBox() { Name = "checkMirrorX", Text = "Mirror X", Left = 10, Top = 10, Width = 100 };
        private CheckBox m_checkMirrorY = new CheckBox() { Name = "checkMirrorY", Text = "Mirror Y", Left = 120, Top = 10, Width = 100 };
        private NumericUpDown m_numLight = new NumericUpDown() { Name = "numLight" };
        private NumericUpDown m_numContrast = new NumericUpDown() { Name = "numContrast" };
        private NumericUpDown m_numExposure = new NumericUpDown() { Name = "numExposure" };

        public FormCameraParam()
        {
            Text = "Camera";
            NumericUpDown[] nums = { m_numLight, m_numContrast, m_numExposure };
            string[] names = { "Light", "Contrast", "Exposure" };
            for (int i = 0; i < nums.Length; i++)
            {
                Controls.Add(new Label() { Text = names[i], Left = 10, Top = 44 + i * 30, Width = 80 });
                nums[i].SetBounds(95, 40 + i * 30, 120, 24);
                nums[i].Minimum = 0;
                // All three numeric boxes accept 0 to 1000000 with the default of no decimals.
                nums[i].Maximum = 1000000;
                nums[i].ValueChanged += OnValueChanged;
            }
            m_checkMirrorX.CheckedChanged += OnValueChanged;
            m_checkMirrorY.CheckedChanged += OnValueChanged;
            // Both buttons close the dialog through DialogResult; no code here restores the camera
            // on Cancel.
            Button buttonOK = new Button() { Name = "buttonOK", Text = "OK", DialogResult = DialogResult.OK, Left = 30, Top = 135 };
            Button buttonCancel = new Button() { Name = "buttonCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 120, Top = 135 };
            ClientSize = new System.Drawing.Size(230, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            Controls.AddRange(new Control[] { m_checkMirrorX, m_checkMirrorY, m_numLight, m_numContrast, m_numExposure, buttonOK, buttonCancel });
        }

        public QilCamera Camera
        {
            get { return m_camera; }
            set
            {
                m_camera = value;
                // A null camera leaves the controls unchanged and makes every later change a
                // no-op.
                if (m_camera == null)
                    return;
                m_bLoading = true;
                m_checkMirrorX.Checked = m_camera.MirrorX;
                m_checkMirrorY.Checked = m_camera.MirrorY;
                SetNum(m_numLight, m_camera.Light);
                SetNum(m_numContrast, m_camera.Contrast);
                SetNum(m_numExposure, m_camera.Exposure);
                m_bLoading = false;
            }
        }

        private static void SetNum(NumericUpDown num, int value)
        {
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
            // the camera value is clamped first; for example, -5 shows as 0.
            num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, value));
        }

        // 改动即时写入相机
        private void OnValueChanged(object sender, EventArgs e)
        {
            // Once loading has finished, a change is written immediately, not when OK is pressed.
            if (m_bLoading || m_camera == null)
                return;
            // The sender decides which single camera property is written; the other properties are
            // not touched.
            if (sender == m_checkMirrorX)
                m_camera.MirrorX = m_checkMirrorX.Checked;
            else if (sender == m_checkMirrorY)
                m_camera.MirrorY = m_checkMirrorY.Checked;
            else if (sender == m_numLight)
                m_camera.Light = (int)m_numLight.Value;
            else if (sender == m_numContrast)
                m_camera.Contrast = (int)m_numContrast.Value;
            else if (sender == m_numExposure)
                m_camera.Exposure = (int)m_numExposure.Value;
        }
    }
}
