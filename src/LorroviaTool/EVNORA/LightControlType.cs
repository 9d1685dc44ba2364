namespace LorroviaTool.EVNORA
{
    /// <summary>
    /// 光源控制器类型
    /// </summary>
    public enum LightControlType
    {
        LCT_BASE = 0,
        LCT_OPT = 1,
        LCT_EI = 2,
        LCT_VL = 3
    }
}
