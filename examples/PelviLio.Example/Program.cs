using System;
using System.Windows.Forms;
using PelviLio;

namespace PelviLio.Example
{
    /// <summary>
    /// Shows the image file given on the command line in a QilDisplay and finds the pattern of its
    /// centre region in it with a QilSearchPatternTool.
    /// </summary>
    public class FormExample : Form
    {
        private QilDisplay m_display = new QilDisplay();
        private QilSearchPatternTool m_searchTool = new QilSearchPatternTool();

        public FormExample(string strImageFile)
        {
            Text = "PelviLio example";
            ClientSize = new System.Drawing.Size(800, 600);
            m_display.Dock = DockStyle.Fill;
            Controls.Add(m_display);
            Load += (s, e) => ShowAndSearch(strImageFile);
        }

        private void ShowAndSearch(string strImageFile)
        {
            QIL_ID image = new QIL_ID();
            if (QilDll.QIL_CreateImageFromFile(strImageFile, ref image) != QilDll.QIL_ERR.Q_ERR_SUCCESS)
            {
                MessageBox.Show("Can't read the image " + strImageFile);
                return;
            }
            QilDll.QIL_SetDisplayImage(m_display.DisplayID, image, true);

            // train on the centre region, then search the whole image
            int nWidth = QilDll.QIL_GetImageWidth(image);
            int nHeight = QilDll.QIL_GetImageHeight(image);
            QilDll.QIL_RECTF rectTrain = new QilDll.QIL_RECTF();
            rectTrain.x = nWidth / 4;
            rectTrain.y = nHeight / 4;
            rectTrain.w = nWidth / 2;
            rectTrain.h = nHeight / 2;
            m_searchTool.SetTrainImage(image);
            m_searchTool.SetTrainRect(rectTrain);
            m_searchTool.Train();
            m_searchTool.SetInputImage(image);
            m_searchTool.Run();
            Text = "PelviLio example: " + m_searchTool.GetResultsCount() + " result(s)";
            if (m_searchTool.GetResultsCount() > 0)
            {
                m_searchTool.ShowResultInDisplay(m_display, 0);
            }
            QilDll.QIL_FreeImage(image);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // the licence check: without a licence it shows "Software Licence Is Invalid!" and the tools stay inert
            QilDll.Open(AppDomain.CurrentDomain.BaseDirectory, 0);
            Application.Run(new FormExample(args.Length > 0 ? args[0] : ""));
            QilDll.Close();
        }
    }
}
