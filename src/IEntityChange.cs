namespace TALVARIO.Util;
/// <summary>
/// An entry of a tracked list. Old and new entries are paired by Identifies.
/// </summary>
public interface IEntityChange
{
    string Identifies { get; }
}
