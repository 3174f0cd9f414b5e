/*
 * Checks the plug-in against the sample graph 0_master.xml and the template Sleeper.xml, both read
 * from the working directory. It covers Prepare then Patch over two projects, the messages for a
 * missing project, the refusals of unexpected graphs and templates, the counts and IDs in
 * Patch.ApplyGraph's result, and Patch.Walk on shared and cyclic references. Each case loads fresh
 * graphs, since patching changes them in place.
 */
using DefeatSleeperExperimental;
using HKX2E;
using Pandora.API.Patch.Skyrim64;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Tests;

public class PatchTests
{
    /// <summary>
    /// Single throws unless the graph holds exactly one state machine with this name.
    /// </summary>
    private static hkbStateMachine Parent(PackFileGraph graph) => Patch.Walk(graph.Container).OfType<hkbStateMachine>().Single(machine => machine.name == "MT_PairedAnimationsBehavior");

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PrepareThenPatchPatchesEachGraphOnceAndRegistersEachProject(bool shared)
    {
        // A new directory per run means the log read below holds only this run's lines.
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var manager = new ProjectManager(output);
        var graph = new PackFileGraph("0_master.xml");
        foreach (var name in new[] { "defaultmale", "defaultfemale" })
            manager.Projects[name] = new Project { PackFiles = { ["0_master"] = shared ? graph : new PackFileGraph("0_master.xml") } };
        new Prepare().Run(manager);
        new Patch().Run(manager);
        var log = File.ReadAllLines(Path.Combine(output, "DefeatSleeper-patch.log"));
        // The sample graph's paired state has ID 41, and the two added states are expected to take
        // 42 and 43.
        Assert.Equal(shared ? 1 : 2, log.Count(line => line.EndsWith(": added 2 paired states, 2 entry transitions; IDs 42,43")));
        foreach (var project in manager.Projects.Values)
        {
            graph = (PackFileGraph)project.PackFiles["0_master"];
            var parent = Parent(graph);
            Assert.Equal(new[] { "41 PairedKill", "42 DSSleeper_Player_FNISpa1", "43 DSSleeper_NPC_FNISpa1" }, parent.states.Select(state => $"{state.stateId} {state.name}"));
            Assert.Equal(new[] { "PairedKill 41", "DefeatPASleeper 42", "pa_DefeatPASleeper 43" }, parent.wildcardTransitions.transitions.Select(transition => $"{graph.StringData.eventNames[transition.eventId]} {transition.toStateId}"));
            // states[1] is the first added state, and its synchronized generator must have an
            // empty prefix and wrap the support clip.
            var generator = (BSSynchronizedClipGenerator)parent.states[1].generator;
            Assert.Equal(("", Patch.SupportClip), (generator.SyncAnimPrefix, generator.pClipGenerator.name));
            Assert.Equal(new[] { Patch.Animation }, project.CharacterPackFile.Animations);
            Assert.Equal(new[] { Patch.SupportClip, Patch.LeadClip }, project.AnimData.Clips);
            Assert.Subset(manager.Activated, new IPackFile[] { graph, project.CharacterPackFile }.ToHashSet());
        }
    }

    [Fact]
    public void MissingProjectFailsPrepareAndPatch()
    {
        var manager = new ProjectManager(Path.GetTempPath());
        manager.Projects["defaultmale"] = new Project { PackFiles = { ["0_master"] = new PackFileGraph("0_master.xml") } };
        Assert.Equal("Sleeper: missing project defaultfemale", Assert.Throws<InvalidOperationException>(() => new Prepare().Run(manager)).Message);
        // Prepare and Patch each throw on the missing project, with different wording.
        Assert.Equal("Sleeper: missing target defaultfemale", Assert.Throws<InvalidOperationException>(() => new Patch().Run(manager)).Message);
    }

    private static string Apply(Action<PackFileGraph> changeGraph, Action<XElement> changeTemplate = null)
    {
        var graph = new PackFileGraph("0_master.xml");
        changeGraph(graph);
        var template = XElement.Load("Sleeper.xml");
        changeTemplate?.Invoke(template);
        var path = Path.GetTempFileName();
        template.Save(path);
        // Apply saves the edited template to a temp file because ApplyGraph takes a path, and it
        // returns ApplyGraph's summary text.
        return Patch.ApplyGraph(graph, path);
    }

    [Fact]
    public void ApplyGraphRefusesUnexpectedGraphsAndTemplates()
    {
        void Refuses(string message, Action<PackFileGraph> changeGraph, Action<XElement> changeTemplate = null) =>
            Assert.Equal("Sleeper: " + message, Assert.Throws<InvalidOperationException>(() => Apply(changeGraph, changeTemplate)).Message);
        // Applying the clean template once inside changeGraph makes the second application meet
        // its own states.
        Refuses("patch already present in input; regenerate from clean templates.", graph => Patch.ApplyGraph(graph, "Sleeper.xml"));
        Refuses("another patch already provides this animation.", graph => Parent(graph).states[0].generator = new BSSynchronizedClipGenerator { name = "pa_DefeatPASleeper" });
        Refuses("missing paired transitions.", graph => Parent(graph).wildcardTransitions = null);
        Refuses("expected one paired parent, got 0", graph => Parent(graph).name = "Other");
        // This points the template's last event reference at a name the graph lacks, and the next
        // case does the same to its first variable reference.
        Refuses("missing required vanilla event Other", graph => { }, template => template.Descendants("hkparam").Last(p => p.Attribute("eventName") is not null).SetAttributeValue("eventName", "Other"));
        Refuses("missing variable Other", graph => { }, template => template.Descendants("hkparam").First().SetAttributeValue("variableName", "Other"));
    }

    [Fact]
    public void LogCountsFollowTheTemplateAndIdsStartAtZeroWithoutStates()
    {
        // Removing the last root and the last transition leaves one of each, and with no states
        // left the first ID is 0.
        Assert.Equal("added 1 paired states, 1 entry transitions; IDs 0", Apply(graph => Parent(graph).states.Clear(), template =>
        {
            template.Element("roots").Elements().Last().Remove();
            template.Element("transitions").Elements().Last().Remove();
        }));
    }

    /// <summary>
    /// xUnit applies Timeout only to async tests, so the call runs through Task.Run, and a Walk
    /// that loops on the cycle fails rather than hangs.
    /// </summary>
    [Fact(Timeout = 5000)]
    public async Task WalkVisitsSharedAndCyclicReferencesOnce()
    {
        var root = new hkbStateMachine { states = new() };
        var shared = new hkbClipGenerator();
        root.states.Add(new hkbStateMachineStateInfo { generator = shared });
        root.states.Add(new hkbStateMachineStateInfo { generator = shared });
        root.states.Add(new hkbStateMachineStateInfo { generator = root });
        // The expected 5 is the root, the three state infos and the shared clip: the second
        // reference to the clip and the reference back to the root add nothing.
        Assert.Equal(5, (await Task.Run(() => Patch.Walk(root))).Count);
    }
}
