// Stand-in for the Godot engine API (not the engine): GodotObject, RefCounted, Resource and the
// name-based calls (Call, CallDeferred, Set, SetDeferred, EmitSignal, ToSignal) the Seldera client uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable
{
    private static ulong _nextId = 1;
    // Nodes live until freed, as in the engine; other objects are not looked up by id here.
    private static readonly Dictionary<ulong, GodotObject> _liveNodes = new();

    private ulong _id;
    private Dictionary<StringName, Variant> _meta;
    internal bool Freed { get; private set; }

    public GodotObject() => Register();

    private void Register()
    {
        _id = _nextId++;
        if (this is Node) _liveNodes[_id] = this;
    }

    // Used by Resource.Duplicate: a copy made with MemberwiseClone gets an id of its own.
    internal void Reregister() { _meta = _meta == null ? null : new(_meta); Register(); }

    internal static IEnumerable<Node> LiveNodes => _liveNodes.Values.Cast<Node>();

    public ulong GetInstanceId() => _id;

    /// <summary>
    /// Only nodes are found here, because only nodes are registered by id. The engine finds any
    /// live object by its id, resources and other RefCounted objects included.
    /// </summary>
    public static GodotObject InstanceFromId(ulong instanceId) => _liveNodes.GetValueOrDefault(instanceId);

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

    /// <summary>
    /// Any object can be freed here, RefCounted ones included. The engine refuses to free a
    /// RefCounted and reports an error instead.
    /// </summary>
    public void Free()
    {
        if (Freed) return;
        _Predelete();
        Freed = true;
        _liveNodes.Remove(_id);
    }

    internal virtual void _Predelete() { }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }

    // ---------------------------------------------------------------- meta

    public void SetMeta(StringName name, Variant value)
    {
        _meta ??= new();
        if (value.VariantType == Variant.Type.Nil) _meta.Remove(name);
        else _meta[name] = value;
    }

    public Variant GetMeta(StringName name, Variant @default = default)
    {
        if (_meta != null && _meta.TryGetValue(name, out var v)) return v;
        if (@default.VariantType == Variant.Type.Nil) GD.PushError($"The object does not have any 'meta' values with the key '{name}'.");
        return @default;
    }

    public bool HasMeta(StringName name) => _meta?.ContainsKey(name) == true;

    // ---------------------------------------------------------------- by name

    // Godot's name tables hold snake_case names ("add_child"); the stand-in's members carry the C# names.
    internal static string MemberName(string godotName)
    {
        if (string.IsNullOrEmpty(godotName) || !godotName.Contains('_') && char.IsUpper(godotName[0])) return godotName;
        return string.Concat(godotName.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public Variant Call(StringName method, params Variant[] args)
    {
        string name = MemberName(method);
        args ??= System.Array.Empty<Variant>();
        var candidates = GetType().GetMethods(Members).Where(m => m.Name == name && !m.IsGenericMethodDefinition);
        foreach (var m in candidates.OrderBy(m => m.GetParameters().Length))
        {
            var ps = m.GetParameters();
            if (args.Length > ps.Length || ps.Skip(args.Length).Any(p => !p.HasDefaultValue)) continue;
            var values = ps.Select((p, i) => i < args.Length ? args[i].As(p.ParameterType) : p.DefaultValue).ToArray();
            return Variant.From(m.Invoke(this, values));
        }
        GD.PushError($"Method '{method}' not found on {GetType().Name}.");
        return default;
    }

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Defer(() => { if (IsInstanceValid(this)) Call(method, args); });
        return default;
    }

    public Variant Get(StringName property) => GetIndexed(property.ToString());

    public void Set(StringName property, Variant value) => SetIndexed(property.ToString(), value);

    public void SetDeferred(StringName property, Variant value) =>
        SceneTree.Defer(() => { if (IsInstanceValid(this)) Set(property, value); });

    // "modulate:a" reads a component of a property, as Tween paths do.
    public Variant GetIndexed(NodePath propertyPath)
    {
        var parts = propertyPath.ToString().Split(':');
        object value = ReadMember(this, parts[0]);
        foreach (var sub in parts.Skip(1)) value = ReadMember(value, sub);
        return Variant.From(value);
    }

    public void SetIndexed(NodePath propertyPath, Variant value)
    {
        var parts = propertyPath.ToString().Split(':');
        if (parts.Length == 1) { WriteMember(this, parts[0], value); return; }
        // A component lives in a value type (Color.A): change a copy and write the whole back.
        object outer = ReadMember(this, parts[0]);
        WriteMember(ref outer, parts[1], value);
        WriteMember(this, parts[0], Variant.From(outer));
    }

    private static MemberInfo FindMember(Type type, string name)
    {
        string pascal = MemberName(name);
        // IgnoreCase makes a name such as "MODULATE" match a property here. The engine's property
        // names are case-sensitive, so a lookup that works here can fail there.
        const BindingFlags flags = Members | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly;
        for (var t = type; t != null; t = t.BaseType)
            if (((MemberInfo)t.GetProperty(pascal, flags) ?? t.GetField(pascal, flags)) is { } member) return member;
        return null;
    }

    private static object ReadMember(object target, string name) => FindMember(target.GetType(), name) switch
    {
        PropertyInfo p => p.GetValue(target),
        FieldInfo f => f.GetValue(target),
        _ => throw new ArgumentException($"Property '{name}' not found on {target.GetType().Name}."),
    };

    private static void WriteMember(object target, string name, Variant value) => WriteMember(ref target, name, value);

    private static void WriteMember(ref object target, string name, Variant value)
    {
        switch (FindMember(target.GetType(), name))
        {
            case PropertyInfo p: p.SetValue(target, value.As(p.PropertyType)); break;
            case FieldInfo f: f.SetValue(target, value.As(f.FieldType)); break;
            default: GD.PushError($"Property '{name}' not found on {target.GetType().Name}."); break;
        }
    }

    // ---------------------------------------------------------------- signals

    // Signals are the C# events the stand-in declares; emitting one raises the event by name.
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        string name = MemberName(signal);
        for (var t = GetType(); t != null; t = t.BaseType)
        {
            var field = t.GetField(name, Members | BindingFlags.DeclaredOnly);
            if (field == null || !typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
            if (field.GetValue(this) is Delegate handler)
            {
                var ps = handler.Method.GetParameters();
                handler.DynamicInvoke(ps.Select((p, i) => i < args.Length ? args[i].As(p.ParameterType) : p.DefaultValue).ToArray());
            }
            return Error.Ok;
        }
        GD.PushError($"Can't emit non-existing signal \"{signal}\".");
        return Error.Unavailable;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    public class MethodName
    {
        public static readonly StringName Free = "free";
        public static readonly StringName Call = "call";
        public static readonly StringName CallDeferred = "call_deferred";
    }

    public class PropertyName { }

    public class SignalName { }
}

public partial class RefCounted : GodotObject
{
    public new class MethodName : GodotObject.MethodName { }
    public new class PropertyName : GodotObject.PropertyName { }
    public new class SignalName : GodotObject.SignalName { }
}

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
    public string ResourceName { get; set; } = "";

    // Duplicates keep what they were given; subresources are shared as the engine does by default.
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.Reregister();
        copy.ResourcePath = "";
        return copy;
    }

    public new class MethodName : RefCounted.MethodName { }
    public new class PropertyName : RefCounted.PropertyName { }
    public new class SignalName : RefCounted.SignalName { }
}

// Marks a class the engine may name in project settings (run/main_loop_type); the host finds it by name.
[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }
