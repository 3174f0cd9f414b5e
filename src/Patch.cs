/*
 * Adds a set of paired-animation states to the master behavior graph of the default male and
 * female character projects, then registers the animation and its clip data with each project and
 * writes a log file. Run looks up each target project and graph, and patches a graph only the
 * first time it is seen. ApplyGraph uses Walk to collect every object in the graph. It then loads
 * an XML template, resolves its variable and event names to this graph's indices, and renumbers
 * the template states after the existing ones. Finally it deserializes the template objects and
 * appends the states and transitions to the paired state machine.
 */
using HKX2E;
using Pandora.API.Patch;
using Pandora.API.Patch.Skyrim64;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DefeatSleeperExperimental;

public class Patch : ISkyrim64Patch
{
    public const string Animation = @"Animations\Defeat\DefeatPASleeper.hkx";
    public const string Marker = "DSSleeper_Player_FNISpa1";
    public const string SupportClip = "DSSleeper_Paired_FNISpa1";
    public const string LeadClip = "DSSleeper_NPCPaired_FNISpa1";
    public RuntimeMode Mode => RuntimeMode.Normal;
    public RunOrder Order => RunOrder.After;
    public void Run(IProjectManager manager)
    {
        var logs = new List<string> { "Defeat PASleeper experimental 0.1.0" };
        // Compared by reference, so a graph object shared by both projects is patched once; a
        // second ApplyGraph would throw on the marker check.
        var graphs = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // The template XML is expected beside the patch assembly.
        var data = Path.Combine(Path.GetDirectoryName(typeof(Patch).Assembly.Location)!, "Sleeper.xml");
        foreach (var name in new[] { "defaultmale", "defaultfemale" })
        {
            // A missing project, a missing 0_master pack or a pack that is not a graph aborts the
            // whole run before anything is logged.
            if (!manager.TryGetProject(name, out var project) || !manager.TryLookupPackFile(name, "0_master", out var pack) || pack is not IPackFileGraph graph) throw new System.InvalidOperationException($"Sleeper: missing target {name}");
            if (graphs.Add(graph))
                logs.Add($"{name}: {ApplyGraph(graph, data)}");
            // Registration runs for every project, even when its graph was already patched through
            // the other project.
            project.CharacterPackFile.AddUniqueAnimation(Animation);
            project.AnimData?.AddDummyClipData(SupportClip);
            project.AnimData?.AddDummyClipData(LeadClip);
            logs.Add($"{name}: animation registered");
        }
        var output = manager.GetOutputDirectory().FullName;
        Directory.CreateDirectory(output);
        File.WriteAllLines(Path.Combine(output, "DefeatSleeper-patch.log"), logs);
    }
    /// <summary>
    /// Depth-first collection of every Havok object reachable from root through public, readable,
    /// non-indexed properties. Single-object properties and any enumerable holding Havok objects
    /// are followed, with a stack instead of recursion.
    /// </summary>
    public static List<IHavokObject> Walk(IHavokObject root)
    {
        var objects = new List<IHavokObject>();
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<IHavokObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var value = stack.Pop();
            // Identity set stops cycles and shared objects from being listed or expanded twice.
            if (!seen.Add(value)) continue;
            objects.Add(value);
            foreach (var property in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0) continue;
                if (typeof(IHavokObject).IsAssignableFrom(property.PropertyType))
                {
                    if (property.GetValue(value) is IHavokObject child) stack.Push(child);
                }
                else if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType) && property.PropertyType != typeof(string))
                    if (property.GetValue(value) is IEnumerable children)
                        foreach (var child in children)
                            if (child is IHavokObject item) stack.Push(item);
            }
        }
        return objects;
    }
    public static string ApplyGraph(IPackFileGraph target, string dataPath)
    {
        var objects = Walk(target.Container);
        // Exactly one state machine with this name must exist; zero or several abort before
        // anything is changed.
        var parents = objects.OfType<hkbStateMachine>().Where(n => n.name == "MT_PairedAnimationsBehavior").ToList();
        if (parents.Count != 1) throw new System.InvalidOperationException($"Sleeper: expected one paired parent, got {parents.Count}");
        var parent = parents[0];
        if (parent.states.Any(s => s.name == Marker)) throw new System.InvalidOperationException("Sleeper: patch already present in input; regenerate from clean templates.");
        // These two clip names keep their original names in the template, so finding them here
        // means another patch already added this animation.
        if (objects.OfType<BSSynchronizedClipGenerator>().Any(c => c.name is "DefeatPASleeper" or "pa_DefeatPASleeper")) throw new System.InvalidOperationException("Sleeper: another patch already provides this animation.");
        if (parent.wildcardTransitions is null) throw new System.InvalidOperationException("Sleeper: missing paired transitions.");

        var source = XElement.Load(dataPath);
        foreach (var parameter in source.Descendants("hkparam").Where(p => p.Attribute("variableName") is not null))
        {
            var name = (string)parameter.Attribute("variableName")!;
            // A variable is replaced by its index in this graph's variable list; if the name is
            // fifth in the list, the parameter becomes "4".
            var id = target.StringData.variableNames.IndexOf(name);
            if (id < 0) throw new System.InvalidOperationException($"Sleeper: missing variable {name}");
            parameter.Value = id.ToString(); parameter.Attribute("variableName")!.Remove();
        }
        foreach (var parameter in source.Descendants("hkparam").Where(p => p.Attribute("eventName") is not null))
        {
            var name = (string)parameter.Attribute("eventName")!;
            var id = target.FindEvent(name);
            if (id < 0)
            {
                // Only the two animation events may be created; any other event must already be in
                // the graph.
                if (name != "DefeatPASleeper" && name != "pa_DefeatPASleeper") throw new System.InvalidOperationException($"Sleeper: missing required vanilla event {name}");
                // This changes the graph before the states are appended, so a later failure leaves
                // the added event in place.
                id = target.AddDefaultEvent(name);
            }
            parameter.Value = id.ToString(); parameter.Attribute("eventName")!.Remove();
        }

        var appendedStates = source.Element("roots")!.Elements("state").ToList();
        // New state IDs continue after the current maximum, e.g. existing max 41 gives 42 and 43.
        var nextId = parent.states.Max(s => (int?)s.stateId) + 1 ?? 0;
        var idMap = new Dictionary<int, int>();
        // A duplicate oldId in the template throws here.
        foreach (var state in appendedStates) idMap.Add((int)state.Attribute("oldId")!, nextId++);
        var templateObjects = source.Element("objects")!.Elements("hkobject").ToList();
        foreach (var node in templateObjects)
        {
            var name = node.Elements("hkparam").FirstOrDefault(p => (string)p.Attribute("name")! == "name");
            // Template objects get a name prefix so they don't collide with existing nodes; the
            // two clip names are left unprefixed so the check above can detect them.
            if (name is not null && name.Value is not "DefeatPASleeper" and not "pa_DefeatPASleeper") name.Value = "DSSleeper_" + name.Value;
            var root = appendedStates.FirstOrDefault(s => (string)s.Attribute("ref")! == (string)node.Attribute("name")!);
            // Only objects referenced as roots receive a new stateId from the map.
            if (root is not null) { var state = node.Elements("hkparam").Single(p => (string)p.Attribute("name")! == "stateId"); state.Value = idMap[(int)root.Attribute("oldId")!].ToString(); }
            foreach (var prefix in node.Descendants("hkparam").Where(p => (string)p.Attribute("name")! == "SyncAnimPrefix" && p.Value == "␀")) prefix.Value = "";
        }
        var reader = new HavokXmlDeserializer();
        // Every template object is registered by name before any is deserialized, so references
        // among them can be resolved.
        foreach (var node in templateObjects) reader.Collect((string)node.Attribute("name")!, node);
        var states = appendedStates.Select(s => reader.DeserializeObject<hkbStateMachineStateInfo>(templateObjects.Single(n => (string)n.Attribute("name")! == (string)s.Attribute("ref")!))).ToList();
        var transitions = new List<hkbStateMachineTransitionInfo>();
        foreach (var transition in source.Element("transitions")!.Elements("hkobject"))
        {
            var to = transition.Elements("hkparam").Single(p => (string)p.Attribute("name")! == "toStateId");
            // A transition to an oldId that is not among the roots throws KeyNotFoundException.
            to.Value = idMap[int.Parse(to.Value)].ToString();
            transitions.Add(reader.DeserializeDetachedObject<hkbStateMachineTransitionInfo>(transition));
        }
        // States and transitions are attached only after every template has deserialized.
        foreach (var state in states) parent.states.Add(state);
        foreach (var transition in transitions) parent.wildcardTransitions.transitions.Add(transition);
        return $"added {states.Count} paired states, {transitions.Count} entry transitions; IDs {string.Join(",", idMap.Values)}";
    }
}
