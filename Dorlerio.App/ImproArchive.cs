using System.Collections.Generic;
using System.Linq;
namespace Dorlerio.App
{
/// <summary>
/// Holds one trainee's exported archive in memory, keeping the raw tables next to the values drawn
/// from them.
/// </summary>
public sealed class ImproArchive
{
/// <summary>The original .improz path. Empty for an archive built in
/// memory.</summary>
public string SourceFile = "";

/// <summary>Every table in the .db file, traineeId and all.</summary>
public List<ImproTable> Tables = new List<ImproTable>();
/// <summary>
/// Matches only entries whose Kind is "table", comparing names without regard to case. Returns null
/// when no such table exists.
/// </summary>
public ImproTable Table(string name)
{
return Tables.FirstOrDefault(t => t.Kind == "table" &&
string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase));
}
/// <summary>
/// Returns the first Trainees row, or null when the table is missing, has no row list or has no
/// rows.
/// </summary>
public Dictionary<string, string> TraineeRow()
{
var t = Table("Trainees");
return t != null && t.Rows != null && t.Rows.Count > 0 ? t.Rows[0] : null;
}

public List<Dictionary<string,string>> Sessions =
new List<Dictionary<string,string>>();
public List<Dictionary<string, string>> Orphans =
new List<Dictionary<string, string>>();
public string ActiveAssignment = "";
/// <summary>The file's own identity.</summary>
public string FileId = "";

public ImproBaseline Baseline;
public Dictionary<string, string> ExchangeIds;
public Dictionary<string, string> TemplateFiles;
public List<string> Originals = new List<string>();
}
internal static class ImproCodes
{
/// <summary>
/// Only "0" and "1" are mapped. Any other raw value gives an empty string, and GenderCode turns
/// anything but "F" or "M" into null.
/// </summary>
public static string Gender(string raw)
{
return raw == "0" ? "F" : raw == "1" ? "M" : "";
}
public static long? GenderCode(string value)
{
return value == "F" ? 0 : value == "M" ? 1 : (long?)null;
}
/// <summary>
/// Hand uses the opposite order to Gender: "1" is R and "0" is L.
/// </summary>
public static string Hand(string raw)
{
return raw == "1" ? "R" : raw == "0" ? "L" : "";
}
public static long? HandCode(string value)
{
return value == "R" ? 1 : value == "L" ? 0 : (long?)null;
}
}
/// <summary>The file's own copy of what the trainee is, taken when it
/// was written.</summary>
public sealed class ImproBaseline
{
public string Name = "";
public string ExternalId = "";
public string BirthDate = "";
public string Gender = "";
public string Hand = "";
public string Notes = "";
/// <summary>
/// Null optional fields become empty strings. Name and ExternalId are copied unchanged.
/// </summary>
public static ImproBaseline Of(TraineeProfile t)
{
return new ImproBaseline
{
Name = t.Name,
ExternalId = t.ExternalId,
BirthDate = t.BirthDate ?? "",
Gender = t.Gender ?? "",
Hand = t.Hand ?? "",
Notes = t.Notes ?? "",
};
}
}
public sealed class ImproTable
{
public string Kind = "table";
public string Name = "";
public string Sql = "";
public List<Dictionary<string, string>> Rows;
}
/// <summary>Which database rows a task run is made of: the session row
/// and its trigger rows.</summary>
public sealed class ImproTaskRows
{
public Dictionary<string, string> Session;
public List<Dictionary<string, string>> Triggers =
new List<Dictionary<string, string>>();
}
}
