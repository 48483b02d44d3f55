namespace TALVARIO.Util;
/// <summary>
/// Marks a class as tracked. Only the properties of EntityType are walked, not the properties of
/// the class that carries the attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class EntityChangeTrackingAttribute : Attribute
{
    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// 类型
    /// </summary>
    public Type EntityType { get; }

    public EntityChangeTrackingAttribute(string displayName, Type type)
    {
        DisplayName = displayName;
        EntityType = type;
    }
}

/// <summary>
/// Only properties that carry this attribute are compared. Properties without it are skipped
/// silently.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class EntityChangeTrackingItemAttribute : Attribute
{
    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// 跳过记录
    /// </summary>
    public bool Ignore { get; }

    /// <summary>
    /// 子类类型
    /// </summary>
    public EnumSubItemSort SubItemSort { get; }

    /// <summary>
    /// 子类实体类型
    /// </summary>
    public Type SubItemType { get; }

    /// <summary>
    /// A plain field compared by value. SubItemType stays null, so no enum description lookup
    /// happens.
    /// </summary>
    public EntityChangeTrackingItemAttribute(string displayName, bool ignore = false)
    {
        this.DisplayName = displayName;
        this.Ignore = ignore;
        this.SubItemSort = EnumSubItemSort.GeneralProperty;
    }

    /// <summary>
    /// For Subclass and SubclassSet, type must be constructible with no arguments. The engine
    /// creates blank instances of it to stand in for a missing side.
    /// </summary>
    public EntityChangeTrackingItemAttribute(string displayName, EnumSubItemSort sort, Type type, bool ignore = false)
    {
        DisplayName = displayName;
        Ignore = ignore;
        SubItemSort = sort;
        SubItemType = type;
    }


}
