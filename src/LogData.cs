namespace TALVARIO.Util;
/// <summary>
/// 变更日志对象
/// </summary>
public class ChangeLog
{
    /// <summary>
    /// 变更日期
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;

    /// <summary>
    /// 变更记录
    /// </summary>
    public List<LogData> Logs { get; set; } = new List<LogData>();
}

/// <summary>
/// 具体变更记录
/// </summary>
public class LogData
{
    /// <summary>
    /// 变更操作项目名称
    /// </summary>
    public string ItemName { get; set; } = string.Empty;

    /// <summary>
    /// 变更行为
    /// </summary>
    public string OperatName { get; set; } = string.Empty;

    /// <summary>
    /// 变更详细
    /// </summary>
    public List<LogItem> Logs { get; set; } = new List<LogItem>();
}

/// <summary>
/// 变更项目
/// </summary>
public class LogItem
{
    /// <summary>
    /// 变更字段名称
    /// </summary>
    public string ItemName { get; set; } = string.Empty;

    /// <summary>
    /// 变更前数据
    /// </summary>
    public string OldValue { get; set; } = string.Empty;

    /// <summary>
    /// 变更后数据
    /// </summary>
    public string NewValue { get; set; } = string.Empty;
}
