/*
 * These are one-line conversions that share the IsNull check, so null and DBNull are handled the
 * same way everywhere. DateTime and Guid first take a value that is already of that type, and
 * otherwise try parsing its ToString text. Int32, Decimal and Boolean go through Convert and catch
 * every failure.
 */
namespace TALVARIO.Util;
/// <summary>
/// Conversions that take null and DBNull without throwing: they give "", DateTime.MinValue, 0,
/// Guid.Empty or null, as each method says.
/// </summary>
public static class StringExt
{
    public static bool IsEmpty(string str)
    {
        return string.IsNullOrEmpty(str);
    }

    public static bool IsNullOrEmpty(this string str)
    {
        return string.IsNullOrEmpty(str);
    }

    private static bool IsNull(object obj)
    {
        return obj == null || obj == DBNull.Value;
    }

    public static string ToStringHasNull(this object obj)
    {
        return IsNull(obj) ? "" : obj.ToString();
    }

    public static DateTime ToDateTime(this object obj)
    {
        // A boxed DateTime is returned as it is, so sub-second parts survive. Sending it through
        // ToString and TryParse would drop them.
        if (obj is DateTime date) return date;
        return !IsNull(obj) && DateTime.TryParse(obj.ToString(), out date) ? date : DateTime.MinValue;
    }

    public static int ToInt32(this object obj)
    {
        try
        {
            // Any Convert failure gives 0. For example, the text "1.5" throws FormatException, and
            // a value beyond the int range throws OverflowException.
            return IsNull(obj) ? 0 : Convert.ToInt32(obj);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static decimal ToDecimal(this object obj)
    {
        try
        {
            return IsNull(obj) ? 0 : Convert.ToDecimal(obj);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static Guid ToGuid(this object obj)
    {
        if (obj is Guid guid) return guid;
        return !IsNull(obj) && Guid.TryParse(obj.ToString(), out guid) ? guid : Guid.Empty;
    }

    public static bool? ToBooleanHasNull(this object obj)
    {
        try
        {
            // The text "True" or "false" converts, but "yes" throws and so gives null, the same
            // result as a missing value.
            return IsNull(obj) ? null : Convert.ToBoolean(obj);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
