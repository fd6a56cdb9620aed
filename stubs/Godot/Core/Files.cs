// Stand-in for the Godot engine API (not the engine): FileAccess, DirAccess, ResourceLoader and
// ConfigFile over real files, ConfigFile in the engine's text format ([section], key=value).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Godot;

public partial class FileAccess : RefCounted
{
    [Flags]
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private static Error _openError;
    private FileStream _stream;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try
        {
            var stream = flags switch
            {
                ModeFlags.Read => new FileStream(full, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite),
                ModeFlags.Write => new FileStream(full, FileMode.Create, System.IO.FileAccess.Write),
                ModeFlags.ReadWrite => new FileStream(full, FileMode.Open, System.IO.FileAccess.ReadWrite),
                _ => new FileStream(full, FileMode.Create, System.IO.FileAccess.ReadWrite),
            };
            _openError = Error.Ok;
            return new FileAccess { _stream = stream };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _openError = e is FileNotFoundException or DirectoryNotFoundException ? Error.FileNotFound : Error.FileCantOpen;
            return null;
        }
    }

    public static Error GetOpenError() => _openError;
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    // The whole file, whatever the position, as the engine does.
    public string GetAsText(bool skipCr = false)
    {
        long at = _stream.Position;
        _stream.Position = 0;
        var text = new StreamReader(_stream, Encoding.UTF8, true, 4096, true).ReadToEnd();
        _stream.Position = at;
        return skipCr ? text.Replace("\r", "") : text;
    }

    public void StoreString(string @string)
    {
        var bytes = Encoding.UTF8.GetBytes(@string);
        _stream.Write(bytes, 0, bytes.Length);
    }

    public void Close() { _stream?.Dispose(); _stream = null; }

    protected override void Dispose(bool disposing) => Close();
}

public partial class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.CantCreate; }
    }

    // A file, or an empty folder.
    public static Error RemoveAbsolute(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try
        {
            if (File.Exists(full)) File.Delete(full);
            else if (Directory.Exists(full)) Directory.Delete(full);
            else return Error.Failed;
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.Failed; }
    }
}

public static partial class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    private static readonly Dictionary<string, WeakReference<Resource>> _cache = new();

    /// <summary>
    /// The type hint is ignored, and the answer is only whether a file is at that path. The engine
    /// asks its loaders, so an imported or remapped resource can exist without its source file.
    /// </summary>
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) =>
        Load(path, typeof(Resource), cacheMode);

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Load(path, typeof(T), cacheMode) as T;

    // A real file gives a blank resource of the asked type (or of its first concrete subclass); a
    // string "Code" property, as a shader's, gets the file's text.
    private static Resource Load(string path, Type type, CacheMode cacheMode)
    {
        if (!Exists(path)) { GD.PushError($"Resource file not found: {path} (expected type: {type.Name})"); return null; }
        if (cacheMode == CacheMode.Reuse && _cache.TryGetValue(path, out var weak) && weak.TryGetTarget(out var cached) && type.IsInstanceOfType(cached))
            return cached;
        // No file is parsed here. The result is a blank instance of the asked type, or of the
        // first concrete type assignable to it found in this assembly. The engine builds whatever
        // type the file holds, filled from the file's contents.
        var concrete = type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null
            ? typeof(Resource).Assembly.GetTypes().FirstOrDefault(t => type.IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            : type;
        if (concrete == null) { GD.PushError($"No loader found for resource: {path}."); return null; }
        var resource = (Resource)Activator.CreateInstance(concrete);
        resource.ResourcePath = path;
        if (concrete.GetProperty("Code", BindingFlags.Public | BindingFlags.Instance) is { CanWrite: true } code && code.PropertyType == typeof(string))
            code.SetValue(resource, File.ReadAllText(ProjectSettings.GlobalizePath(path)));
        _cache[path] = new WeakReference<Resource>(resource);
        return resource;
    }
}

public partial class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _values = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil)
        {
            if (!_values.TryGetValue(section, out var keys)) return;
            keys.Remove(key);
            if (keys.Count == 0) _values.Remove(section);
            return;
        }
        if (!_values.TryGetValue(section, out var s)) _values[section] = s = new Dictionary<string, Variant>();
        s[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_values.TryGetValue(section, out var s) && s.TryGetValue(key, out var v)) return v;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public bool HasSection(string section) => _values.ContainsKey(section);

    public string[] GetSectionKeys(string section)
    {
        if (_values.TryGetValue(section, out var s)) return s.Keys.ToArray();
        GD.PushError($"Cannot get keys from nonexistent section \"{section}\".");
        return System.Array.Empty<string>();
    }

    public void EraseSection(string section)
    {
        if (!_values.Remove(section)) GD.PushError($"Cannot erase nonexistent section \"{section}\".");
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, keys) in _values)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys) text.Append(key).Append('=').Append(Write(value)).Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString()); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    public Error Load(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        return Parse(File.ReadAllText(full), path);
    }

    public Error Parse(string data, string path = "")
    {
        _values.Clear();
        var reader = new Reader(data);
        string section = "";
        try
        {
            while (reader.SkipBlank())
            {
                if (reader.Peek == '[') { section = reader.ReadUntil(']')[1..]; reader.Next(); continue; }
                string key = reader.ReadUntil('=').Trim();
                reader.Next();
                SetValue(section, key, reader.ReadValue());
            }
            return Error.Ok;
        }
        catch (FormatException e)
        {
            GD.PushError($"ConfigFile parse error at {path}:{reader.Line}: {e.Message}.");
            return Error.ParseError;
        }
    }

    // ---------------------------------------------------------------- text format

    // A lone float keeps its decimal point (1.0); inside a constructor it is written bare (Vector2(1, 2)).
    private static string F(double d) => Variant.FormatFloat(d);
    private static string Args(params float[] values) =>
        string.Join(", ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Values of any type not listed here are written as null, so they do not survive a save and
    /// load. The engine writes every Variant type in its own constructor syntax.
    /// </summary>
    internal static string Write(Variant value) => value.Obj switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => F(d),
        string s => Quote(s),
        StringName s => "&" + Quote(s),
        NodePath p => "NodePath(" + Quote(p) + ")",
        Vector2 v => $"Vector2({Args(v.X, v.Y)})",
        Vector2I v => $"Vector2i({v.X}, {v.Y})",
        Vector3 v => $"Vector3({Args(v.X, v.Y, v.Z)})",
        Color c => $"Color({Args(c.R, c.G, c.B, c.A)})",
        Rect2 r => $"Rect2({Args(r.Position.X, r.Position.Y, r.Size.X, r.Size.Y)})",
        string[] a => "PackedStringArray(" + string.Join(", ", a.Select(Quote)) + ")",
        int[] a => "PackedInt32Array(" + string.Join(", ", a) + ")",
        long[] a => "PackedInt64Array(" + string.Join(", ", a) + ")",
        float[] a => "PackedFloat32Array(" + string.Join(", ", a.Select(x => F(x))) + ")",
        double[] a => "PackedFloat64Array(" + string.Join(", ", a.Select(F)) + ")",
        byte[] a => "PackedByteArray(" + string.Join(", ", a) + ")",
        Collections.Array a => "[" + string.Join(", ", a.Select(Write)) + "]",
        Collections.Dictionary d => d.Count == 0 ? "{}" : "{\n" + string.Join(",\n", d.Select(kv => Write(kv.Key) + ": " + Write(kv.Value))) + "\n}",
        _ => "null",
    };

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private sealed class Reader
    {
        private readonly string _text;
        private int _at;

        public Reader(string text) => _text = text;

        public int Line => _text.Take(_at).Count(c => c == '\n') + 1;
        public char Peek => _at < _text.Length ? _text[_at] : '\0';
        public void Next() => _at++;

        // Skips white space and ; or # comments; false at the end.
        public bool SkipBlank()
        {
            while (_at < _text.Length)
            {
                if (char.IsWhiteSpace(_text[_at])) _at++;
                else if (_text[_at] is ';' or '#') while (_at < _text.Length && _text[_at] != '\n') _at++;
                else return true;
            }
            return false;
        }

        public string ReadUntil(char end)
        {
            int start = _at;
            while (_at < _text.Length && _text[_at] != end && _text[_at] != '\n') _at++;
            if (Peek != end) throw new FormatException($"expected '{end}'");
            return _text[start.._at];
        }

        private void Expect(char c)
        {
            SkipBlank();
            if (Peek != c) throw new FormatException($"expected '{c}'");
            _at++;
        }

        public Variant ReadValue()
        {
            SkipBlank();
            char c = Peek;
            if (c == '"') return ReadString();
            if (c == '&') { _at++; return new StringName(ReadString().AsString()); }
            if (c == '[') return new Collections.Array(ReadList('[', ']'));
            if (c == '{') return ReadDictionary();
            if (c == '-' || c == '+' || c == '.' || char.IsDigit(c)) return ReadNumber();
            int start = _at;
            while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || _text[_at] == '_')) _at++;
            string word = _text[start.._at];
            switch (word)
            {
                case "true": return true;
                case "false": return false;
                case "null": return default;
                case "inf": return double.PositiveInfinity;
                case "nan": return double.NaN;
                case "": throw new FormatException("expected a value");
            }
            var args = ReadList('(', ')');
            float At(int i) => args[i].AsSingle();
            // Only these constructor names parse. Any other name, including a typed array written
            // as Array[int](...), throws a FormatException, so Parse returns ParseError. The
            // engine reads every Variant type.
            return word switch
            {
                "Vector2" => new Vector2(At(0), At(1)),
                "Vector2i" => new Vector2I(args[0].AsInt32(), args[1].AsInt32()),
                "Vector3" => new Vector3(At(0), At(1), At(2)),
                "Color" => new Color(At(0), At(1), At(2), args.Count > 3 ? At(3) : 1),
                "Rect2" => new Rect2(At(0), At(1), At(2), At(3)),
                "NodePath" => new NodePath(args[0].AsString()),
                "PackedStringArray" => args.Select(a => a.AsString()).ToArray(),
                "PackedInt32Array" => args.Select(a => a.AsInt32()).ToArray(),
                "PackedInt64Array" => args.Select(a => a.AsInt64()).ToArray(),
                "PackedFloat32Array" => args.Select(a => a.AsSingle()).ToArray(),
                "PackedFloat64Array" => args.Select(a => a.AsDouble()).ToArray(),
                "PackedByteArray" => args.Select(a => (byte)a.AsInt32()).ToArray(),
                "Array" => new Collections.Array(args),
                _ => throw new FormatException($"unknown constructor {word}"),
            };
        }

        private List<Variant> ReadList(char open, char close)
        {
            Expect(open);
            var items = new List<Variant>();
            SkipBlank();
            while (Peek != close)
            {
                items.Add(ReadValue());
                SkipBlank();
                if (Peek == ',') { _at++; SkipBlank(); }
                else if (Peek != close) throw new FormatException($"expected ',' or '{close}'");
            }
            _at++;
            return items;
        }

        private Variant ReadDictionary()
        {
            Expect('{');
            var dict = new Collections.Dictionary();
            SkipBlank();
            while (Peek != '}')
            {
                var key = ReadValue();
                Expect(':');
                dict[key] = ReadValue();
                SkipBlank();
                if (Peek == ',') { _at++; SkipBlank(); }
                else if (Peek != '}') throw new FormatException("expected ',' or '}'");
            }
            _at++;
            return dict;
        }

        private Variant ReadString()
        {
            Expect('"');
            var s = new StringBuilder();
            while (Peek != '"')
            {
                if (_at >= _text.Length) throw new FormatException("unterminated string");
                char c = _text[_at++];
                if (c != '\\') { s.Append(c); continue; }
                char e = _text[_at++];
                s.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', 'b' => '\b', 'f' => '\f', _ => e });
            }
            _at++;
            return s.ToString();
        }

        private Variant ReadNumber()
        {
            int start = _at;
            while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || _text[_at] is '.' or '-' or '+')) _at++;
            string n = _text[start.._at];
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)) return l;
            if (double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            if (n is "inf" or "+inf") return double.PositiveInfinity;
            if (n == "-inf") return double.NegativeInfinity;
            throw new FormatException($"bad number {n}");
        }
    }
}
