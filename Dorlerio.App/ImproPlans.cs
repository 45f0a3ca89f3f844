/*
 * Converts IMPro training-plan XML to and from TrainingPlan objects. Parse walks the Visit
 * elements under Plan/Visits and turns each Task element into a PlanTask through Task. Task maps
 * the mode attributes to a kind, clamps numeric values and keeps every raw attribute in Impro.
 * Write rebuilds the XML by starting from those kept attributes, or from a default set, and then
 * overwriting the ones the plan models, so attributes the plan does not model are written back
 * unchanged. Progress and Utf8 are small standalone helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Dorlerio.Core;
namespace Dorlerio.App
{
static class ImproPlans
{
static readonly System.Globalization.CultureInfo Ci =
System.Globalization.CultureInfo.InvariantCulture;
public static TrainingPlan Parse(string xml)
{
var plan = XDocument.Parse(xml).Root.Element("Plan");
var result = new TrainingPlan
{
Id = (string)plan.Attribute("Id") ?? Guid.NewGuid().ToString("N"),
Name = (string)plan.Attribute("Name") ?? "IMPro template",
};
var visits = plan.Element("Visits");
if (visits == null) return result;
// Holds assessment ids in order of first appearance across all visits, so Mid numbering is shared
// by the whole plan.
var midKind = new List<string>();
foreach (var visitElement in visits.Elements("Visit"))
{
var visit = new PlanVisit();
foreach (var task in visitElement.Elements("Task"))
{
var parsed = Task(task);
// Mid-stage LTA tasks are renamed by assessment id. Ids "a", "b", "a" become Mid1, Mid2, Mid1.
// Element writes them back as plain "Mid".
if (parsed.Kind == "LTA" && parsed.Stage == "Mid")
{
if (!midKind.Contains(parsed.AssessmentId))
midKind.Add(parsed.AssessmentId);
parsed.Stage = "Mid" + (midKind.IndexOf(parsed.AssessmentId) + 1);
}
visit.Tasks.Add(parsed);
}
result.Visits.Add(visit);
}
return result;
}
static PlanTask Task(XElement x)
{
Func<string, string> a = name => (string)x.Attribute(name) ?? "";
Func<string, int, int> n = (name, fallback) => int.TryParse(a(name),
System.Globalization.NumberStyles.Integer, Ci, out var v) ? v : fallback;
Func<string, bool> b = name => string.Equals(
a(name), "true", StringComparison.OrdinalIgnoreCase);
string mode = a("TaskMode"); int step = n("AssessmentStep", 0);
// SF with step 2 becomes ST2, any other SF becomes ST1, LFA becomes LTA, and every other mode
// becomes RT. MovementId is clamped to 1..Movements.Names.Length, so 0 becomes 1.
var task = new PlanTask
{
Kind = mode == "SF"
? (step == 2 ? "ST2" : "ST1")
: mode == "LFA" ? "LTA" : "RT",
MovementId = Math.Max(1, Math.Min(Movements.Names.Length,
n("MovementId", 1))),
Impro = x.Attributes().ToDictionary(
attr => attr.Name.LocalName, attr => attr.Value),
};
task.Settings.TempoBpm = n("Tempo", 54);
task.Settings.Repetitions = n("Repetitions", 54);
task.Settings.SobMs = n("SroMs", 15);
// Difficulty is raised to at least SobMs. For example, SroMs 20 with DifficultyMs 10 gives 20.
task.Settings.DifficultyMs = Math.Max(task.Settings.SobMs,
n("DifficultyMs", 100));
task.Settings.BoostEvery = Math.Max(1, n("BurstThreshold", 4));
task.Settings.CountIn = n("PreTest", 5);
task.Settings.AutoPauseMisses = n("AutoPauseBeats", 0);
task.Settings.AutoDifficulty = b("AutoDifficulty");
task.Settings.FeedbackSound = b("Guides");
// This order must match the keys array in Element. A null entry is skipped when writing, so the
// existing attribute stays.
task.Settings.Volumes = new int?[] {
Volume(a("MasterVolume")), Volume(a("ReferenceVolume")),
Volume(a("GuideVolume")), Volume(a("RoVolume")),
Volume(a("SroVolume"))};
if (task.Kind == "LTA")
{
// Step is clamped to 1..14, so a missing step (0) becomes 1.
task.Step = Math.Max(1, Math.Min(14, step));
task.Stage = a("AssessmentStage").Length > 0
? a("AssessmentStage") : "Pre";
task.AssessmentId = a("AssessmentRunId");
}
PlanTask.ApplyFixedFeedback(task);
return task;
}
/// <summary>
/// Accepts only integers 0..127. Anything else, including empty text, gives null.
/// </summary>
static int? Volume(string text)
{
return int.TryParse(text, System.Globalization.NumberStyles.Integer, Ci, out var v)
&& v >= 0 && v <= 127 ? (int?)v : (int?)null;
}
public static string Write(TrainingPlan plan)
{
var visits = new XElement("Visits");
int n = 0;
foreach (var visit in plan.Visits)
visits.Add(new XElement("Visit",
new XAttribute("Number", ++n), new XAttribute("Label", "Session " + n),
visit.Tasks.Select(Element)));
// The first visit's tasks are also written directly under Plan, ahead of Visits. A plan with no
// visits writes none there. Visits are numbered from 1.
var doc = new XElement("TrainingPlan", new XAttribute("Version", 1),
new XElement("Plan", new XAttribute("Id", plan.Id), new XAttribute("Name", plan.Name),
(plan.Visits.Count > 0 ? plan.Visits[0].Tasks : new List<PlanTask>()).Select(Element), visits));
return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + doc;
}
static XElement Element(PlanTask task)
{
// Copies the kept attributes so that writing does not change task.Impro. Tasks with no Impro start
// from this default set.
var attr = task.Impro != null
? new Dictionary<string, string>(task.Impro)
: new Dictionary<string, string> {
{"MovementId",""},{"SroMs",""},{"DifficultyMs",""},{"Tempo",""},
{"Repetitions",""},{"BurstThreshold",""},{"PreTest",""},{"AutoPauseBeats",""},
{"MasterVolume","32"},{"ReferenceVolume","64"},{"GuideVolume","64"},
{"RoVolume","64"},{"SroVolume","64"},{"GameVolume","0"},
{"AutoDifficulty",""},{"Guides",""},{"Scene","Default"},
{"SelectedScenes","Default"},{"TaskMode",""},{"AssessmentStage",""},
{"AssessmentRunId",""},{"AssessmentStep","0"},
{"BeatBlink","true"},{"JumpingBurst","true"},{"Visuals","false"}};
var s = task.Settings;
attr["MovementId"] = task.MovementId.ToString(Ci);
attr["SroMs"] = s.SobMs.ToString(Ci);
attr["DifficultyMs"] = s.DifficultyMs.ToString(Ci);
attr["Tempo"] = s.TempoBpm.ToString(Ci);
attr["Repetitions"] = s.Repetitions.ToString(Ci);
attr["BurstThreshold"] = s.BoostEvery.ToString(Ci);
attr["PreTest"] = s.CountIn.ToString(Ci);
attr["AutoPauseBeats"] = s.AutoPauseMisses.ToString(Ci);
attr["AutoDifficulty"] = s.AutoDifficulty ? "true" : "false";
attr["Guides"] = s.FeedbackSound ? "true" : "false";
string[] keys = {"MasterVolume","ReferenceVolume","GuideVolume","RoVolume","SroVolume"};
for (int i = 0; i < 5 && s.Volumes != null && i < s.Volumes.Length; i++)
if (s.Volumes[i].HasValue) attr[keys[i]] = s.Volumes[i].Value.ToString(Ci);
attr["TaskMode"] = task.Kind == "ST1" || task.Kind == "ST2" ? "SF"
: task.Kind == "LTA" ? "LFA" : "RT";
if (task.Kind == "LTA")
{
attr["AssessmentStage"] = task.Stage.StartsWith("Mid", StringComparison.Ordinal)
? "Mid" : task.Stage;
attr["AssessmentRunId"] = task.AssessmentId;
attr["AssessmentStep"] = task.Step.ToString(Ci);
}
else if (task.Kind == "ST1" || task.Kind == "ST2")
{
attr["AssessmentStep"] = task.Kind == "ST2" ? "2" : "1";
// An ST task keeps any non-empty AssessmentRunId it already had.
if (!attr.ContainsKey("AssessmentRunId") || attr["AssessmentRunId"].Length == 0)
attr["AssessmentRunId"] = task.AssessmentId;
}
return new XElement("Task", attr.Select(p => new XAttribute(p.Key, p.Value)));
}
public static string Progress(TrainingPlan plan)
{
// Returns the zero-based "visit,task" position of the first Open task. When no task is open, it
// returns the visit count and 0, for example "3,0" for three visits.
for (int i = 0; i < plan.Visits.Count; i++)
for (int j = 0; j < plan.Visits[i].Tasks.Count; j++)
if (plan.Visits[i].Tasks[j].Open)
return i.ToString(Ci) + "," + j.ToString(Ci);
return plan.Visits.Count.ToString(Ci) + ",0";
}
public static byte[] Utf8(string text)
{
// GetBytes returns only the encoded text. The constructor's byte-order-mark flag affects
// GetPreamble, not this result.
return new System.Text.UTF8Encoding(true).GetBytes(text);
}
}
}
