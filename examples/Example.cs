/*
 * Command-line driver that calls a public ScanCom method by name. args[0] picks the method, and
 * the following args fill its string and bool parameters in order. Arguments of the form key=value
 * supply any NameValueCollection or dictionary parameter. It prints the result, then each ScanCom
 * property, silently skipping getters that throw.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using BraraTra;

static class Example
{
    [STAThread]
    static void Main(string[] args)
    {
        ScanCom scan = new ScanCom();
        var method = typeof(ScanCom).GetMethod(args[0]);
        var parameters = method.GetParameters();
        // The split limit of 2 keeps later '=' in the value: "a=b=c" gives key a and value b=c.
        var pairs = args.Skip(parameters.Length).Select(a => a.Split(new[] { '=' }, 2)).ToArray();
        var data = new NameValueCollection();
        foreach (var pair in pairs)
            data.Add(pair[0], pair.Last());
        Console.WriteLine(method.Invoke(scan, parameters.Select((p, i) => p.ParameterType == typeof(string) ? args[i + 1]
            : p.ParameterType == typeof(bool) ? bool.Parse(args[i + 1])
            : p.ParameterType == typeof(NameValueCollection) ? data : (object)pairs.ToDictionary(a => a[0], a => a[1])).ToArray()));
        foreach (var p in typeof(ScanCom).GetProperties())
            try { Console.WriteLine(p.Name + ": " + p.GetValue(scan)); } catch { }
    }
}
