// A small working replacement for the Havok library (HKX2E), which no registry serves: only the classes
// and members that the plug-in, its template and the sample graph use, and a reader of Havok packfile XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace HKX2E;

public interface IHavokObject
{
}

public class hkbGenerator : IHavokObject
{
    public string name { get; set; }
}

public class hkbStateMachine : hkbGenerator
{
    public List<hkbStateMachineStateInfo> states { get; set; }
    public hkbStateMachineTransitionInfoArray wildcardTransitions { get; set; }
}

public class hkbStateMachineStateInfo : IHavokObject
{
    public hkbGenerator generator { get; set; }
    public string name { get; set; }
    public int stateId { get; set; }
}

public class hkbStateMachineTransitionInfoArray : IHavokObject
{
    public List<hkbStateMachineTransitionInfo> transitions { get; set; }
}

public class hkbStateMachineTransitionInfo : IHavokObject
{
    public int eventId { get; set; }
    public int toStateId { get; set; }
}

public class BSSynchronizedClipGenerator : hkbGenerator
{
    public hkbGenerator pClipGenerator { get; set; }
    public string SyncAnimPrefix { get; set; }
}

public class hkbClipGenerator : hkbGenerator
{
    public string animationName { get; set; }
}

public class hkbBehaviorGraphStringData : IHavokObject
{
    public List<string> eventNames { get; set; }
    public List<string> variableNames { get; set; }
}

public class HavokXmlDeserializer
{
    private readonly Dictionary<string, XElement> nodes = new();
    private readonly Dictionary<string, object> built = new();

    public void Collect(string name, XElement node) => nodes[name] = node;

    public T DeserializeObject<T>(XElement node) => (T)Build(node);

    public T DeserializeDetachedObject<T>(XElement node) where T : new() => (T)Fill(new T(), node);

    // Each named object is built once and remembered before its members are read, so shared and
    // cyclic references resolve to the same object.
    private object Build(XElement node)
    {
        var name = (string)node.Attribute("name");
        if (!built.TryGetValue(name, out var value))
        {
            built[name] = value = Activator.CreateInstance(typeof(IHavokObject).Assembly.GetType("HKX2E." + (string)node.Attribute("class"), true));
            Fill(value, node);
        }
        return value;
    }

    private object Fill(object value, XElement node)
    {
        foreach (var parameter in node.Elements("hkparam"))
        {
            var property = value.GetType().GetProperty((string)parameter.Attribute("name"));
            property?.SetValue(value, Read(property.PropertyType, parameter));
        }
        return value;
    }

    private object Read(Type type, XElement parameter)
    {
        if (type == typeof(string) || type.IsPrimitive) return Convert.ChangeType(parameter.Value, type, CultureInfo.InvariantCulture);
        if (!type.IsGenericType) return Objects(type, parameter).SingleOrDefault();
        var item = type.GetGenericArguments()[0];
        var list = (IList)Activator.CreateInstance(type);
        foreach (var value in item == typeof(string) ? parameter.Elements("hkcstring").Select(s => s.Value) : Objects(item, parameter)) list.Add(value);
        return list;
    }

    // Objects are nested unnamed <hkobject> elements of the given class, or references to collected
    // objects separated by white space, where null stands for none.
    private IEnumerable<object> Objects(Type type, XElement parameter) => parameter.Elements("hkobject").Any()
        ? parameter.Elements("hkobject").Select(node => Fill(Activator.CreateInstance(type), node))
        : parameter.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(name => name == "null" ? null : Build(nodes[name]));
}
