/*
 * Converts between lists of objects and DataTable instances by reflection, and cuts one page of
 * rows out of a table. ObjListToDataTale builds one column per kept property and fills the rows
 * from that same property list, turning dates into strings. CopyToDataTable does the same for
 * every property, with no filtering and no date formatting. DataTableToEntityForUpdate goes the
 * other way: it matches columns to properties by name and creates one object per row. The methods
 * share no state and can be called in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
namespace TALVARIO.Util
{
    /// <summary>
    /// Entities - DataTable conversion class
    /// </summary>
    public static class DataTableHandler
    {
        /// <summary>
        /// Object list cast to DataTable (DataTime is min format)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public static DataTable ObjListToDataTale<T>(List<T> objList, bool dataTimeFormat = true)
        {
            DataTable dt = new DataTable();

            #region Table column, element
            // Holds the kept properties in column order, so the row loop fills exactly the columns
            // created here.
            List<PropertyInfo> propInfoList = new List<PropertyInfo>();
            foreach (PropertyInfo info in typeof(T).GetProperties())
            {
                Type colType = info.PropertyType;
                // Generic collections and dictionaries, and any property whose type name contains
                // "list", in any case, are left out of both the columns and the rows.
                if (!(colType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(colType))
                    && !(colType is IList)
                    && !(colType.Name.ToLower().Contains("list"))
                    )
                {
                    // A generic type that passes the filter, such as int?, is replaced by its
                    // first type argument. So an int? property gives an int column, and a
                    // DateTime? property becomes DateTime and then gets a string column.
                    if (colType.IsGenericType)
                    {
                        colType = colType.GetGenericArguments()[0];
                    }

                    DataColumn dc = null;
                    // Table set date value(string type) format（yyyy-MM-dd）
                    if (colType == typeof(DateTime?) || colType == typeof(DateTime))
                        dc = new DataColumn(info.Name, typeof(string));
                    else
                        dc = new DataColumn(info.Name, colType);
                    dt.Columns.Add(dc);

                    propInfoList.Add(info);
                }
            }
            #endregion

            #region Table row
            // An empty list gives a table with columns but no rows.
            foreach (T entity in objList)
            {
                DataRow dr = dt.NewRow();
                foreach (PropertyInfo info in propInfoList)
                {
                    object propVal = info.GetValue(entity, null);
                    // This test uses the declared property type, so it matches both DateTime and
                    // DateTime? and lines up with the string column made above. When
                    // dataTimeFormat is true, only the date part is written; when it is false, the
                    // DateTime's own ToString() text is written.
                    if (info.PropertyType == typeof(DateTime?) || info.PropertyType == typeof(DateTime))
                    {
                        if (propVal == null) propVal = DBNull.Value;
                        if (dataTimeFormat)
                            dr[info.Name] = propVal.ToDateTime().ToString("yyyy-MM-dd");
                        else
                            dr[info.Name] = propVal.ToDateTime().ToString();
                    }
                    else
                    {
                        // Null is stored as DBNull, the DataTable marker for a missing value.
                        if (propVal == null) propVal = DBNull.Value;
                        dr[info.Name] = propVal;
                    }
                }

                dt.Rows.Add(dr);
            }
            #endregion

            return dt;
        }
        /// <summary>
        /// DataTable cast to Entity list
        /// </summary>
        public static List<T> DataTableToEntityForUpdate<T>(DataTable dt)
        {
            // Collects the column names that match a public property of T, using the default
            // case-sensitive lookup. Columns with no match are ignored, and a null or empty table
            // gives an empty list.
            List<string> fieldNames = new List<string>();
            List<T> list = new List<T>();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    PropertyInfo property = typeof(T).GetProperty(dc.ColumnName);
                    if (property != null)
                    {
                        fieldNames.Add(dc.ColumnName);
                    }
                }
                if (fieldNames.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // T needs a public parameterless constructor, because one new object is
                        // created per row.
                        T model = (T)Activator.CreateInstance(typeof(T));
                        foreach (string fieldName in fieldNames)
                        {
                            PropertyInfo p = typeof(T).GetProperty(fieldName);
                            // Nullable int, decimal, DateTime, Guid and bool cells go through the
                            // conversion helpers and become null on DBNull. A Guid property is
                            // parsed from the cell text and gets Guid.Empty on DBNull. Any other
                            // type takes the cell value as is, so its runtime type must already
                            // match the property type.
                            if (p.PropertyType == typeof(int?))
                            {
                                typeof(T).GetProperty(fieldName).SetValue(model, dr[fieldName] != DBNull.Value ? (int?)dr[fieldName].ToInt32() : null, null);
                            }
                            else if (p.PropertyType == typeof(decimal?))
                            {
                                typeof(T).GetProperty(fieldName).SetValue(model, dr[fieldName] != DBNull.Value ? (decimal?)dr[fieldName].ToDecimal() : null, null);
                            }
                            else if (p.PropertyType == typeof(DateTime?))
                            {
                                typeof(T).GetProperty(fieldName).SetValue(model, dr[fieldName] != DBNull.Value ? (DateTime?)dr[fieldName].ToDateTime() : null, null);
                            }
                            else if (p.PropertyType == typeof(Guid?))
                            {
                                typeof(T).GetProperty(fieldName).SetValue(model, dr[fieldName] != DBNull.Value ? (Guid?)dr[fieldName].ToGuid() : null, null);
                            }
                            else if (p.PropertyType == typeof(Guid))
                                typeof(T).GetProperty(fieldName).SetValue(model, dr[fieldName] != DBNull.Value ? Guid.Parse(dr[fieldName].ToString()) : Guid.Empty, null);
                            else if (p.PropertyType == typeof(bool?))
                            {
                                typeof(T).GetProperty(fieldName).SetValue(model, dr[fieldName] != DBNull.Value ? (bool?)dr[fieldName].ToBooleanHasNull() : null, null);
                            }
                            else
                                typeof(T).GetProperty(fieldName).SetValue(model, dr[fieldName] == DBNull.Value ? null : dr[fieldName], null);
                        }
                        list.Add(model);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Enumerable to DataTable
        /// </summary>
        public static DataTable CopyToDataTable<T>(this IEnumerable<T> array)
        {
            DataTable dt = new DataTable();
            // All properties become columns, with no filtering and no date formatting.
            // A nullable property gets a column of its underlying type, and null is stored as DBNull.
            foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(typeof(T)))
                dt.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);

            foreach (T item in array)
            {
                DataRow dr = dt.NewRow();

                // Properties are read again for each item, in the same order as the columns.
                foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(typeof(T)))
                    dr[prop.Name] = prop.GetValue(item) ?? DBNull.Value;

                dt.Rows.Add(dr);
            }
            return dt;
        }
        /// <summary>
        /// DataTable handler(Page)
        /// </summary>
        public static DataTable GetPagedTable(DataTable dt, int PageIndex, int PageSize)
        {
            // PageIndex is 1-based. A value of 0 means no paging and returns the same table
            // object, not a copy.
            if (PageIndex == 0) return dt;

            // Copy followed by Clear keeps the schema and drops the rows, giving an empty table to
            // fill.
            DataTable newdt = dt.Copy();
            newdt.Clear();

            // Example with PageSize 10 and 25 rows: page 2 gives rows 10 to 19, and page 3 gives
            // rowend 30, which is clamped to 25, so rows 20 to 24. Page 4 starts at row 30, past
            // the end, so an empty table is returned.
            int rowbegin = (PageIndex - 1) * PageSize;
            int rowend = PageIndex * PageSize;

            if (rowbegin >= dt.Rows.Count) return newdt;

            if (rowend > dt.Rows.Count) rowend = dt.Rows.Count;
            for (int i = rowbegin; i <= rowend - 1; i++)
            {
                // Cells are copied by column name into a new row, because a row that belongs to
                // one table cannot be added to another.
                DataRow newdr = newdt.NewRow();
                DataRow dr = dt.Rows[i];
                foreach (DataColumn column in dt.Columns)
                {
                    newdr[column.ColumnName] = dr[column.ColumnName];
                }
                newdt.Rows.Add(newdr);
            }
            return newdt;
        }
    }
}
