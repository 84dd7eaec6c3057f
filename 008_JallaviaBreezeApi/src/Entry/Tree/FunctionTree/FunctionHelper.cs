using System.Reflection;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

/// <summary>
/// Creates tree nodes for functions: by the info's name as written in workflow files, or from an
/// info object. Every concrete info class of this library is known by its Name.
/// </summary>
public static class FunctionHelper
{
    private static readonly Lazy<Dictionary<string, Type>> Infos = new(FindInfos);

    private static Dictionary<string, Type> FindInfos()
    {
        var result = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        Type[] types;
        try
        {
            types = typeof(FunctionHelper).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types.Where(t => t != null).ToArray();
        }
        foreach (var type in types)
        {
            if (type.IsAbstract || !typeof(AbstractBreezeFunctionInfo).IsAssignableFrom(type) ||
                type.GetConstructor(Type.EmptyTypes) == null)
                continue;
            var info = (AbstractBreezeFunctionInfo)Activator.CreateInstance(type)!;
            result.TryAdd(info.Name, type);
        }
        return result;
    }

    /// <summary>
    /// Returns null for a type name no function has.
    /// </summary>
    public static FunctionTreeNode CreateDefaultFunction(string typeName)
    {
        if (typeName == null || !Infos.Value.TryGetValue(typeName, out var type))
            return null;
        return CreateNew((AbstractBreezeFunctionInfo)Activator.CreateInstance(type)!);
    }

    public static FunctionTreeNode CreateNew(AbstractBreezeFunctionInfo info)
    {
        var function = info.CreateFunction();
        var node = function.CreateNode();
        function.Node = node;
        return node;
    }
}
