/*
 * Runs before the main patch and, for both default character projects, activates the 0_master pack
 * file and the character pack file that Patch later looks up and edits. A missing project or pack
 * file throws and stops the run.
 */
using Pandora.API.Patch;
using Pandora.API.Patch.Skyrim64;

namespace DefeatSleeperExperimental;

public class Prepare : ISkyrim64Patch
{
    public RuntimeMode Mode => RuntimeMode.Normal;
    public RunOrder Order => RunOrder.Before;
    public void Run(IProjectManager manager)
    {
        foreach (var name in new[] { "defaultmale", "defaultfemale" })
        {
            if (!manager.TryGetProject(name, out var project)) throw new System.InvalidOperationException($"Sleeper: missing project {name}");
            if (!manager.TryLookupPackFile(name, "0_master", out var pack)) throw new System.InvalidOperationException($"Sleeper: missing 0_master for {name}");
            manager.TryActivatePackFile(pack);
            manager.TryActivatePackFile(project.CharacterPackFile);
        }
    }
}
