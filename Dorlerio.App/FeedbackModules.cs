/*
 * Builds once, on first use, the list of feedback modules: three built-ins plus each public,
 * concrete IFeedbackModule type that has a parameterless constructor and sits in a DLL in the
 * "feedback" folder beside the executable. Each plugin is checked for API version, id format and
 * id clash, and rejections and load errors are collected as text in Problems instead of being
 * thrown. The final list is sorted by Order, then by Name. Find, NameOf and IdOf look modules up
 * by id in it, and IdOf falls back to "cards".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Dorlerio.Core;
using Dorlerio.Feedback;

namespace Dorlerio.App
{
    internal static class FeedbackModules
    {
        /// <summary>Modules that ship with the program.</summary>
        private sealed class BuiltIn : IFeedbackModule
        {
            private readonly string id;
            private readonly string name;
            private readonly int order;

            public BuiltIn(string id, string name, int order)
            {
                this.id = id;
                this.name = name;
                this.order = order;
            }

            public string Id { get { return id; } }
            public string Name { get { return name; } }
            public int Order { get { return order; } }
            public int ApiVersion { get { return FeedbackApi.Version; } }

            /// <summary>
            /// "sky" gets its own scene; every other built-in gets a FeedbackStage that shows cards
            /// only for "cards", so "pulse" gives a stage without cards.
            /// </summary>
            public IFeedbackScene CreateScene()
            {
                if (id == "sky")
                {
                    return new SkyClimbScene();
                }
                return new FeedbackStage { ShowCards = id == "cards" };
            }
        }

        /// <summary>
        /// Ids are 2 to 40 characters: a lowercase letter or digit followed by 1 to 39 lowercase
        /// letters, digits, dots or hyphens. "my-game.v2" passes; "x" is too short and "Game" fails
        /// on case.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[a-z0-9][a-z0-9.-]{1,39}$");
        private static readonly List<string> problems = new List<string>();
        /// <summary>
        /// Null until the first Load; All and Problems both trigger that scan, and later calls
        /// reuse the result.
        /// </summary>
        private static List<IFeedbackModule> all;

        public static IList<IFeedbackModule> All
        {
            get
            {
                Load();
                return all;
            }
        }

        /// <summary>Skipped files and refused entries.</summary>
        public static IList<string> Problems
        {
            get
            {
                Load();
                return problems;
            }
        }

        public static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "feedback"); }
        }

        public static IFeedbackModule Find(string id)
        {
            return All.FirstOrDefault(delegate(IFeedbackModule m) { return m.Id == id; });
        }

        public static string NameOf(string id)
        {
            IFeedbackModule module = Find(id);
            return module == null ? id : module.Name;
        }

        /// <summary>Unknown or removed modules fall back to the classic cards.</summary>
        public static string IdOf(SessionSettings settings)
        {
            string id = settings.Feedback();
            // A null, unknown or removed id finds no module and maps to "cards".
            return Find(id) == null ? "cards" : id;
        }

        private static void Load()
        {
            if (all != null)
            {
                return;
            }
            List<IFeedbackModule> found = new List<IFeedbackModule>
            {
                new BuiltIn("pulse", "Pulse", 10),
                new BuiltIn("cards", "Timing Cards", 20),
                new BuiltIn("sky", "Sky Climb", 30),
            };
            if (Directory.Exists(Folder))
            {
                // Sorting by path, ignoring case, makes the load order stable, and with it which
                // DLL wins a duplicate id.
                foreach (string file in Directory.GetFiles(Folder, "*.dll")
                    .OrderBy(delegate(string f) { return f; }, StringComparer.OrdinalIgnoreCase))
                {
                    string name = Path.GetFileName(file);
                    try
                    {
                        // Loading from a byte array reads the file into memory, so the DLL on disk
                        // is not held open by the load.
                        Assembly assembly = Assembly.Load(File.ReadAllBytes(file));
                        int creatable = 0;
                        foreach (Type type in assembly.GetExportedTypes())
                        {
                            if (type.IsAbstract || !typeof(IFeedbackModule).IsAssignableFrom(type)
                                || type.GetConstructor(Type.EmptyTypes) == null)
                            {
                                continue;
                            }
                            // If a constructor throws, the catch below records the whole file and
                            // skips its remaining types; modules already accepted from that file
                            // stay in found.
                            IFeedbackModule module = (IFeedbackModule)Activator.CreateInstance(type);
                            // Counted before the checks, so a DLL whose modules are all refused is
                            // not also reported as having none inside.
                            creatable++;
                            if (module.ApiVersion != FeedbackApi.Version)
                            {
                                // A module built against another API version is refused and
                                // listed, never added.
                                problems.Add(name + ": API " + module.ApiVersion + " (DORLERIO uses " + FeedbackApi.Version + ")");
                            }
                            else if (module.Id == null || !IdPattern.IsMatch(module.Id))
                            {
                                problems.Add(name + ": invalid id \"" + module.Id + "\"");
                            }
                            else if (found.Any(delegate(IFeedbackModule m) { return m.Id == module.Id; }))
                            {
                                // First one wins.
                                problems.Add(name + ": id \"" + module.Id + "\" is already used");
                            }
                            else
                            {
                                found.Add(module);
                            }
                        }
                        if (creatable == 0)
                        {
                            problems.Add(name + ": no feedback module inside");
                        }
                    }
                    catch (Exception e)
                    {
                        // GetBaseException unwraps wrappers such as the TargetInvocationException
                        // from Activator, so the inner cause's message is recorded.
                        problems.Add(name + ": " + e.GetBaseException().Message);
                    }
                }
            }
            // Built-ins have orders 10, 20 and 30, so a plugin with Order 15 lands between "pulse"
            // and "cards"; equal orders are ordered by Name, ignoring case.
            all = found.OrderBy(delegate(IFeedbackModule m) { return m.Order; })
                .ThenBy(delegate(IFeedbackModule m) { return m.Name; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
