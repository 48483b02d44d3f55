/*
 * Compares two instances of a type marked with EntityChangeTrackingAttribute by reflection and
 * returns a flat ChangeLog of what differs. EntityChangeLogExtend builds a tree of EntityChangeLog
 * nodes through GenerateChangeLog, which walks the properties that carry
 * EntityChangeTrackingItemAttribute and recurses into single child objects and into IEntityChange
 * collections. LogFormat then flattens that tree depth-first into LogData entries. Collection
 * members are matched by Identifies, both in the pairing join and in EntityChangeComparer. Where
 * one side of a child is missing, a blank instance of SubItemType takes its place so its field
 * values are still listed.
 */
using System.ComponentModel;
using System.Reflection;

namespace TALVARIO.Util;

public static class EntityChangeTrackingExtend
{
    /// <summary>
    /// 实体变更日志扩展方法
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="oldT"></param>
    /// <param name="newT"></param>
    /// <returns></returns>
    public static ChangeLog EntityChangeLogExtend<T>(this T oldT, T newT)
    {
        if (oldT == null || newT == null) throw new Exception("参与对比实体都不能为NULL！");

        EntityChangeLog changeLog = new EntityChangeLog();

        Type entityAttrType = typeof(EntityChangeTrackingAttribute);

        // If T is not marked, the tree stays empty and the caller gets a ChangeLog whose Logs list
        // is empty. The compared properties come from the attribute's EntityType, not from
        // typeof(T).
        if (Attribute.IsDefined(typeof(T), entityAttrType))
        {
            //获取类型定义特性
            EntityChangeTrackingAttribute ecAttr =
                (EntityChangeTrackingAttribute)typeof(T).GetCustomAttribute(entityAttrType);
            changeLog.Operator = "更新";
            changeLog.DisplayName = ecAttr.DisplayName;
            changeLog.ClassName = ecAttr.EntityType.Name;

            GenerateChangeLog(oldT, newT, ecAttr.EntityType, changeLog);
        }

        ChangeLog rLog = new ChangeLog();

        // Flattening runs after the whole tree is built. Parents come before their children, and a
        // set's children come in the order updates, deletes, inserts.
        LogFormat(changeLog, rLog);

        return rLog;
    }

    private static void LogFormat(EntityChangeLog logData, ChangeLog log)
    {
        if (logData == null) return;
        // Only nodes with their own Items produce a LogData. A collection wrapper, whose Items
        // stay empty, adds nothing itself, but its children are still visited below.
        if (logData.Items.Count > 0)
        {
            LogData itemLog = new LogData() { ItemName = logData.DisplayName, OperatName = logData.Operator };
            logData.Items.ForEach((item) =>
            {
                itemLog.Logs.Add(new LogItem() { ItemName = item.DisplayName, OldValue = item.OldValue, NewValue = item.NewValue });
            });
            if (itemLog.Logs.Count > 0) log.Logs.Add(itemLog);
        }

        if (logData.Logs.Count > 0)
        {
            logData.Logs.ForEach((item) =>
            {
                LogFormat(item, log);
            });
        }
    }


    /// <summary>
    /// 生成实体变更日志
    /// </summary>
    /// <param name="oldT"></param>
    /// <param name="newT"></param>
    /// <param name="entityType"></param>
    /// <param name="echangeLog"></param>
    private static void GenerateChangeLog(object oldT, object newT, Type entityType, EntityChangeLog echangeLog)
    {
        Type itemAttrType = typeof(EntityChangeTrackingItemAttribute);
        // GetProperties returns public instance properties only, so non-public members are never
        // compared even if they carry the item attribute.
        PropertyInfo[] pros = entityType.GetProperties();

        foreach (PropertyInfo item in pros)//逐一加载属性特性
        {
            EntityChangeTrackingItemAttribute ecItemAttr =
                (EntityChangeTrackingItemAttribute)item.GetCustomAttribute(itemAttrType);
            if (ecItemAttr == null || ecItemAttr.Ignore) continue;

            // The try covers one property at a time. A failing getter, or an Activator call on a
            // type without a parameterless constructor, drops only that property's entry (and any
            // subtree it would build), and the loop goes on.
            try
            {
                switch (ecItemAttr.SubItemSort)
                {
                    case EnumSubItemSort.GeneralProperty:
                        object oldV = item.GetValue(oldT);
                        object newV = item.GetValue(newT);

                        if (oldV == null && newV == null) continue;
                        // Values are compared with the runtime type's Equals. For reference types
                        // that don't override Equals, two distinct but identical objects therefore
                        // still produce a log item.
                        if (oldV != null && newV != null && oldV.Equals(newV)) continue;


                        string oldValue = oldV?.ToString();
                        string newValue = newV?.ToString();

                        // Values that differ as objects but whose text forms are both empty per
                        // IsNullOrEmpty are not logged.
                        if (oldValue.IsNullOrEmpty() && newValue.IsNullOrEmpty()) continue;

                        // For enums, the text shown is the member's Description attribute instead
                        // of its name. A null side stays null, and a member without a description
                        // keeps its name.
                        if (ecItemAttr.SubItemType != null && ecItemAttr.SubItemType.IsEnum)
                        {
                            oldValue = ecItemAttr.SubItemType.GetField(oldValue ?? "")?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? oldValue;

                            newValue = ecItemAttr.SubItemType.GetField(newValue ?? "")?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? newValue;
                        }

                        // A blank display name falls back to the property's own name.
                        string name = string.IsNullOrWhiteSpace(ecItemAttr.DisplayName)
                           ? item.Name : ecItemAttr.DisplayName;

                        EntityChangeLogItem citem = new EntityChangeLogItem(name, oldValue, newValue);
                        echangeLog.Items.Add(citem);

                        break;
                    case EnumSubItemSort.Subclass:
                        object oldS = item.GetValue(oldT);
                        object newS = item.GetValue(newT);
                        if (oldS == null && newS == null) continue;

                        EntityChangeLog eclog = new EntityChangeLog();
                        // The label depends on which side is null, and the next lines replace that
                        // side with a blank instance. A removed child with Name "X" is therefore
                        // logged as old "X" against whatever the blank instance holds.
                        eclog.Operator = GetOperator(oldS, newS);
                        eclog.DisplayName = ecItemAttr.DisplayName;
                        eclog.ClassName = ecItemAttr.SubItemType.Name;

                        if (oldS == null) oldS = Activator.CreateInstance(ecItemAttr.SubItemType);
                        if (newS == null) newS = Activator.CreateInstance(ecItemAttr.SubItemType);

                        GenerateChangeLog(oldS, newS, ecItemAttr.SubItemType, eclog);

                        echangeLog.Logs.Add(eclog);

                        break;
                    case EnumSubItemSort.SubclassSet:
                        IEnumerable<IEntityChange> oldList = (item.GetValue(oldT) as IEnumerable<IEntityChange>) ?? new List<IEntityChange>();
                        IEnumerable<IEntityChange> newList = (item.GetValue(newT) as IEnumerable<IEntityChange>) ?? new List<IEntityChange>();
                        // A property that isn't an IEnumerable<IEntityChange> is treated as an
                        // empty list. Two empty sides add no set node.
                        if (oldList.Count() == 0 && newList.Count() == 0) continue;

                        EntityChangeLog eclogSet = new EntityChangeLog();
                        eclogSet.Operator = "被更改";
                        eclogSet.DisplayName = ecItemAttr.DisplayName;
                        eclogSet.ClassName = ecItemAttr.SubItemType.Name;

                        // This is a cross join that pairs every old item with every new item
                        // having an equal Identifies (compared with ==). An Identifies that
                        // repeats on both sides yields one pair per combination.
                        var updates = oldList.SelectMany(o => newList, (o, n) => new { o, n }).Where(a => a.o.Identifies == a.n.Identifies).Select(a => new Tuple<IEntityChange, IEntityChange>(a.o, a.n)).ToList();

                        foreach (var a in updates)
                        {
                            EntityChangeLog updateSub = new EntityChangeLog();
                            updateSub.Operator = "更新";
                            updateSub.DisplayName = ecItemAttr.DisplayName ?? "";
                            updateSub.ClassName = ecItemAttr.SubItemType.Name;
                            GenerateChangeLog(a.Item1, a.Item2, ecItemAttr.SubItemType, updateSub);
                            eclogSet.Logs.Add(updateSub);
                        }

                        //被删除的
                        List<IEntityChange> deletes = oldList.Except(newList, new EntityChangeComparer()).ToList();
                        // Deletes are old items whose Identifies matches no new item. Because
                        // Except also drops duplicates under the comparer, old items sharing one
                        // Identifies give a single entry.
                        foreach (IEntityChange o in deletes)
                        {
                            EntityChangeLog entitySub = new EntityChangeLog();
                            entitySub.Operator = "删除";
                            entitySub.DisplayName = ecItemAttr.DisplayName ?? "";
                            entitySub.ClassName = ecItemAttr.SubItemType.Name;

                            object newO = Activator.CreateInstance(ecItemAttr.SubItemType);

                            GenerateChangeLog(o, newO, ecItemAttr.SubItemType, entitySub);

                            eclogSet.Logs.Add(entitySub);
                        }


                        //被新增的
                        List<IEntityChange> inserts = newList.Except(oldList, new EntityChangeComparer()).ToList();
                        // Inserts mirror deletes. Each new item without an old match is compared
                        // against a blank instance, so all its tracked values show up as new
                        // values.
                        foreach (IEntityChange n in inserts)
                        {
                            EntityChangeLog entitySub = new EntityChangeLog();
                            entitySub.Operator = "添加";
                            entitySub.DisplayName = ecItemAttr.DisplayName ?? "";
                            entitySub.ClassName = ecItemAttr.SubItemType.Name;

                            object oldO = Activator.CreateInstance(ecItemAttr.SubItemType);

                            GenerateChangeLog(oldO, n, ecItemAttr.SubItemType, entitySub);

                            eclogSet.Logs.Add(entitySub);
                        }

                        // The set node is added whenever either list was non-empty, even if no
                        // child changed.
                        echangeLog.Logs.Add(eclogSet);

                        break;
                }
            }
            catch
            {
                // The exception is discarded without logging.
                continue;
            }
        }
    }
    /// <summary>
    /// This is only reached from the Subclass case after the both-null case has been skipped, so
    /// the fallback "更新" means both sides are present.
    /// </summary>
    private static string GetOperator(object oldT, object newT)
    {
        if (oldT != null && newT == null) return "删除";
        else if (oldT == null && newT != null) return "添加";
        else return "更新";
    }
}

/// <summary>
/// Equality and hash code both come from Identifies alone, which keeps Except's hashing consistent
/// with Equals.
/// </summary>
public class EntityChangeComparer : IEqualityComparer<IEntityChange>
{
    public bool Equals(IEntityChange x, IEntityChange y)
    {
        return x.Identifies == y.Identifies;
    }

    public int GetHashCode(IEntityChange obj)
    {
        return obj.Identifies.GetHashCode();
    }
}
