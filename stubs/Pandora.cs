// A plain stand-in for the behaviour engine host (Pandora.API), which no registry serves: its plug-in
// interfaces and the few host classes that the plug-in, the example and the tests call. It loads a
// graph from Havok packfile XML and keeps projects in memory; the rest of the host is not rebuilt.
using HKX2E;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Pandora.API.Patch
{
    public enum RuntimeMode
    {
        Normal,
    }

    public enum RunOrder
    {
        Before,
        After,
    }
}

namespace Pandora.API.Patch.Skyrim64
{
    public interface ISkyrim64Patch
    {
        RuntimeMode Mode { get; }
        RunOrder Order { get; }
        void Run(IProjectManager manager);
    }

    public interface IProjectManager
    {
        bool TryGetProject(string name, out Project project);
        bool TryLookupPackFile(string projectName, string packFileName, out IPackFile packFile);
        bool TryActivatePackFile(IPackFile packFile);
        DirectoryInfo GetOutputDirectory();
    }

    public interface IPackFile
    {
    }

    public interface IPackFileGraph : IPackFile
    {
        IHavokObject Container { get; }
        hkbBehaviorGraphStringData StringData { get; }
        int FindEvent(string name);
        int AddDefaultEvent(string name);
    }

    public class PackFileGraph : IPackFileGraph
    {
        public PackFileGraph(string path)
        {
            var root = XElement.Load(path);
            var reader = new HavokXmlDeserializer();
            var nodes = root.Descendants("hkobject").Where(node => node.Attribute("name") is not null).ToList();
            foreach (var node in nodes) reader.Collect((string)node.Attribute("name"), node);
            Container = reader.DeserializeObject<IHavokObject>(nodes.Single(node => (string)node.Attribute("name") == (string)root.Attribute("toplevelobject")));
            StringData = reader.DeserializeObject<hkbBehaviorGraphStringData>(nodes.Single(node => (string)node.Attribute("class") == "hkbBehaviorGraphStringData"));
        }

        public IHavokObject Container { get; }
        public hkbBehaviorGraphStringData StringData { get; }
        public int FindEvent(string name) => StringData.eventNames.IndexOf(name);

        public int AddDefaultEvent(string name)
        {
            StringData.eventNames.Add(name);
            return StringData.eventNames.Count - 1;
        }
    }

    public class PackFileCharacter : IPackFile
    {
        public HashSet<string> Animations { get; } = new();
        public void AddUniqueAnimation(string name) => Animations.Add(name);
    }

    public class ProjectAnimData
    {
        public HashSet<string> Clips { get; } = new();
        public void AddDummyClipData(string name) => Clips.Add(name);
    }

    public class Project
    {
        public Dictionary<string, IPackFile> PackFiles { get; } = new();
        public PackFileCharacter CharacterPackFile { get; } = new();
        public ProjectAnimData AnimData { get; } = new();
    }

    public class ProjectManager(string output) : IProjectManager
    {
        public Dictionary<string, Project> Projects { get; } = new();
        public HashSet<IPackFile> Activated { get; } = new();
        public bool TryGetProject(string name, out Project project) => Projects.TryGetValue(name, out project);

        public bool TryLookupPackFile(string projectName, string packFileName, out IPackFile packFile)
        {
            packFile = null;
            return TryGetProject(projectName, out var project) && project.PackFiles.TryGetValue(packFileName, out packFile);
        }

        public bool TryActivatePackFile(IPackFile packFile) => Activated.Add(packFile);
        public DirectoryInfo GetOutputDirectory() => new(output);
    }
}
