// Does the host's part: loads one 0_master graph for both characters, runs the plug-in's patches in
// their order and prints what they changed.
using DefeatSleeperExperimental;
using HKX2E;
using Pandora.API.Patch.Skyrim64;
using System;
using System.IO;
using System.Linq;

// args[0] is the graph's XML path and args[1] the output directory, where the patches write
// DefeatSleeper-patch.log.
var graph = new PackFileGraph(args[0]);
var manager = new ProjectManager(args[1]);
foreach (var name in new[] { "defaultmale", "defaultfemale" })
    manager.Projects[name] = new Project { PackFiles = { ["0_master"] = graph } };
try
{
    // Every type in the plug-in assembly that implements ISkyrim64Patch is created through its
    // parameterless constructor and run in ascending Order, so Before patches run ahead of After
    // ones.
    foreach (var patch in typeof(Patch).Assembly.GetTypes().Where(typeof(ISkyrim64Patch).IsAssignableFrom).Select(type => (ISkyrim64Patch)Activator.CreateInstance(type)).OrderBy(patch => patch.Order))
        patch.Run(manager);
}
catch (InvalidOperationException exception)
{
    // A refusal surfaces as InvalidOperationException: its message goes to standard error and the
    // exit code is 1.
    Console.Error.WriteLine(exception.Message);
    return 1;
}
Console.WriteLine(File.ReadAllText(Path.Combine(args[1], "DefeatSleeper-patch.log")));
var parent = Patch.Walk(graph.Container).OfType<hkbStateMachine>().Single(machine => machine.name == "MT_PairedAnimationsBehavior");
foreach (var state in parent.states)
    Console.WriteLine($"state {state.stateId} {state.name}");
foreach (var transition in parent.wildcardTransitions.transitions)
    Console.WriteLine($"transition {graph.StringData.eventNames[transition.eventId]} -> {transition.toStateId}");
foreach (var (name, project) in manager.Projects)
    Console.WriteLine($"{name}: {string.Join(", ", project.CharacterPackFile.Animations.Concat(project.AnimData.Clips))}");
return 0;
