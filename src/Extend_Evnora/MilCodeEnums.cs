namespace PelviLio.Extend_Evnora
{
    //WCodeTool的条码类型 (ini中保存为int)
    public enum MILCODE_TYPE
    {
        CODE39,
        DATAMATRIX,
        QRCODE
    }

    //WCodeTool的条码前景色: 黑, 白, 任意
    public enum MILCODE_FOREGROUNDCOLOR
    {
        BLACK,
        WHITE,
        ANY
    }
}
