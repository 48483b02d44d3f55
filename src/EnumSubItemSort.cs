namespace TALVARIO.Util;
/// <summary>
/// 跟踪属性的种类
/// </summary>
public enum EnumSubItemSort
{
    /// <summary>
    /// 普通属性
    /// </summary>
    GeneralProperty,
    /// <summary>
    /// 子对象
    /// </summary>
    Subclass,
    /// <summary>
    /// 子对象集合
    /// </summary>
    SubclassSet
}
