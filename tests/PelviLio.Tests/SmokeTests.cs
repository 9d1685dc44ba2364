using PelviLio;
using Xunit;

namespace PelviLio.Tests
{
    [Collection("QIL")]
    public class SmokeTests
    {
        [Fact]
        public void ImageRoundTrip()
        {
            QIL_ID id = new QIL_ID();
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CreateImage(5, 3, 8, new byte[24], ref id));
            Assert.Equal(8, QilDll.QIL_GetImageScanWidth(id));
        }
    }
}
