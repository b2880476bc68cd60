// The COM client's part: creates a TalmeVio class by its ProgId (or full .NET name) and makes the
// calls that a script lists, one a line: `Method arg arg ...` ("quoted" for spaces, a byte[] argument
// is read from a file path). Each call and its result are printed.
// Usage: mono Example.exe <ProgId-or-type-name> <script-file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: Example <ProgId|TypeName> <script>"); return 2; }
        Assembly lib = typeof(TalmeVio.IUtilTool).Assembly;
        Type type = lib.GetTypes().FirstOrDefault(t => t.FullName == args[0]
            || t.GetCustomAttribute<ProgIdAttribute>()?.Value == args[0]);
        if (type == null) { Console.Error.WriteLine("no class " + args[0]); return 2; }
        object obj = Activator.CreateInstance(type);
        foreach (string raw in File.ReadAllLines(args[1]))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            List<string> parts = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            // `... > file` writes the result to the file; a `@file` argument is the text of the file
            string output = parts.Count > 2 && parts[parts.Count - 2] == ">" ? parts[parts.Count - 1] : null;
            if (output != null) parts.RemoveRange(parts.Count - 2, 2);
            string name = parts[0];
            string[] callArgs = parts.Skip(1).Select(a => a.StartsWith("@") ? File.ReadAllText(a.Substring(1)).Trim() : a).ToArray();
            // the first overload whose parameters take the arguments
            object[] values = null;
            MethodInfo method = type.GetMethods().Where(m => m.Name == name && m.GetParameters().Length == callArgs.Length)
                .FirstOrDefault(m => (values = TryConvert(callArgs, m.GetParameters())) != null);
            PropertyInfo prop = method == null ? type.GetProperty(name) : null;
            try
            {
                object result;
                if (method != null) result = method.Invoke(obj, values);
                else if (prop != null && callArgs.Length == 1) { prop.SetValue(obj, Convert(callArgs[0], prop.PropertyType)); result = "set"; }
                else if (prop != null) result = prop.GetValue(obj);
                else { Console.WriteLine(name + ": no such method with " + callArgs.Length + " arguments"); continue; }
                if (output != null && result is byte[] data) File.WriteAllBytes(output, data);
                else if (output != null) File.WriteAllText(output, result?.ToString() ?? "");
                Console.WriteLine(line + " => " + (output != null ? "written to " + output : Show(result)));
            }
            catch (TargetInvocationException e) { Console.WriteLine(line + " => exception: " + e.InnerException); }
        }
        return 0;
    }

    static object[] TryConvert(string[] args, ParameterInfo[] ps)
    {
        try { return ps.Select((p, i) => Convert(args[i], p.ParameterType)).ToArray(); }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException || e is IOException) { return null; }
    }

    static object Convert(string text, Type type)
    {
        if (type == typeof(byte[])) return File.ReadAllBytes(text);
        if (type.IsEnum) return Enum.Parse(type, text);
        if (type == typeof(object)) return text;
        if (type.IsArray) return text.Split(',').Select(x => Convert(x, type.GetElementType())).ToArray().CastTo(type.GetElementType());
        return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    static Array CastTo(this object[] items, Type element)
    {
        Array array = Array.CreateInstance(element, items.Length);
        for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
        return array;
    }

    static string Show(object value)
    {
        if (value is byte[] bytes) return "byte[" + bytes.Length + "]";
        if (value is string s && s.Length > 200) return s.Substring(0, 200) + "... (" + s.Length + " chars)";
        if (value is Array a) return "[" + string.Join(", ", a.Cast<object>().Select(Show)) + "]";
        // an object the library returns (e.g. ICrossPageInfo): its properties, as a COM client reads them
        if (value != null && value.GetType().Assembly == typeof(TalmeVio.IUtilTool).Assembly && !value.GetType().IsEnum)
            return "{" + string.Join(" ", value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0)
                .Select(p => p.Name + "=" + Show(p.GetValue(value)))) + "}";
        return value == null ? "null" : value.ToString();
    }
}
