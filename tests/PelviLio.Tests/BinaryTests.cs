using PelviLio;
using Xunit;

namespace PelviLio.Tests
{
    [Collection("QIL")]
    public class BinaryTests
    {
        // 40x8 grey image: left half 60, right half 180
        private static QIL_ID TwoLevels()
        {
            return QilDllTests.MakeImage(40, 8, 8, (x, y, c) => x < 20 ? 60 : 180);
        }

        private static void AssertSplit(QIL_ID output, byte left, byte right)
        {
            byte[] b = QilDll.QIL_GetImageBitsBuf(output);
            Assert.Equal(8, QilDll.QIL_GetImageBitCount(output));
            for (int i = 0; i < b.Length; i++)
                Assert.Equal(i % 40 < 20 ? left : right, b[i]);
            QilDll.QIL_FreeImage(output);
        }

        [Fact]
        public void FixedAndAutomaticThreshold()
        {
            using (new BehindLicence())
            {
                QilImageBinaryTool tool = new QilImageBinaryTool();
                QIL_ID image = TwoLevels();
                tool.BinaryTherohold = 100;
                tool.SetInputImage(image);
                // the tool keeps its own copy: WQilSearchPatternTool frees the image before reading the output
                QilDll.QIL_FreeImage(image);
                AssertSplit(tool.GetOutputImage(), 0, 255);

                tool.BinaryTherohold = 180;
                AssertSplit(tool.GetOutputImage(), 0, 0);

                tool.AutoBinary = true;
                AssertSplit(tool.GetOutputImage(), 0, 255);
                Assert.InRange(tool.BinaryTherohold, 60, 179);
                tool.Dispose();
            }
        }
    }
}
