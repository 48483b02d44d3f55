namespace TALVARIO.Util;
/// <summary>
/// One node of a change tree. Items hold this node's own field changes, and Logs holds nested nodes
/// for sub-objects and list entries.
/// </summary>
public class EntityChangeLog
{
    /// <summary>
    /// 操作人
    /// </summary>
    public string Operator { get; set; }
    /// <summary>
    /// 类名
    /// </summary>
    public string ClassName { get; set; }
    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName { get; set; }
    /// <summary>
    /// 日志子元素
    /// </summary>
    public List<EntityChangeLog> Logs { get; set; } = new List<EntityChangeLog>();
    /// <summary>
    /// 日志详细记录
    /// </summary>
    public List<EntityChangeLogItem> Items { get; set; } = new List<EntityChangeLogItem>();

}

/// <summary>
/// One changed field. The values are already formatted as text, and either value is null when that
/// side had no value.
/// </summary>
public class EntityChangeLogItem
{
    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName { get; set; }
    /// <summary>
    /// 旧数据
    /// </summary>
    public string OldValue { get; set; }
    /// <summary>
    /// 新数据
    /// </summary>
    public string NewValue { get; set; }

    public EntityChangeLogItem(string displayName, string oldValue, string newValue)
    {
        DisplayName = displayName;
        OldValue = oldValue;
        NewValue = newValue;
    }
}
