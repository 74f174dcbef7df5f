// The example host: it does the SIMPL+ program's part (creating an ArrangerComms, assigning its
// delegates and events, calling its methods) and the driver host's part (creating a driver, handing
// it its extenders and transport settings, calling its operations). Everything a created object
// reports is printed. One command a line on standard input:
//   new <name> <type>          create an object of the type (full or short name)
//   <name> <member> [args...]  call its public method, or read its property; a last text
//                              argument takes the rest of the line, and \r in it is a carriage return
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Crestron.SimplSharp;
using Newtonsoft.Json;

static class Program
{
    static readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

    static void Main()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                continue;
            try
            {
                if (words[0] == "new" && words.Length == 3)
                    Create(words[1], words[2]);
                else if (words.Length >= 2 && _objects.ContainsKey(words[0]))
                    Call(words[0], words[1], words.Skip(2).ToArray());
                else
                    Print("host", "unknown command: " + line);
            }
            catch (Exception ex)
            {
                Print("host", "failed: " + (ex.InnerException ?? ex).Message);
            }
        }
    }

    static void Create(string name, string typeName)
    {
        Type type = FindType(typeName);
        object obj = Activator.CreateInstance(type);
        _objects[name] = obj;
        Report(name, obj);

        var switcher = obj as AAudioVideoSwitcher;
        if (switcher != null)
        {
            // As the host does from the driver's definition: one extender per input and output.
            PropertyInfo size = type.GetProperty("SwitcherSize");
            int count = size == null ? 8 : (int)size.GetValue(obj);
            for (int i = 1; i <= count; i++)
            {
                switcher.Extenders.Add(Extender(name, "INPUT#" + i, new AudioVideoExtenderComPort("COMM_IN#" + i)));
                switcher.Extenders.Add(Extender(name, "OUTPUT#" + i, new AudioVideoExtenderComPort("COMM_OUT#" + i), new AudioVideoExtenderCecPort("cecOutput" + i)));
            }
        }
        if (switcher != null)
            Install(type.Name);
        Print("host", "created " + name + " (" + type.FullName + ")");
    }

    static AudioVideoExtender Extender(string name, string id, params AudioVideoExtenderPort[] ports)
    {
        var extender = new AudioVideoExtender(id);
        extender.Ports.AddRange(ports);
        Report(name + "." + id, extender);
        foreach (AudioVideoExtenderPort port in ports)
            Report(name + "." + port.Id, port);
        return extender;
    }

    static void Call(string name, string member, string[] args)
    {
        object obj = _objects[name];
        foreach (MethodInfo method in obj.GetType().GetMethods().Where(m => m.Name == member))
        {
            object[] values = Arguments(obj, method.GetParameters(), args);
            if (values == null)
                continue;
            object result = method.Invoke(obj, values);
            if (member == "SetDriverPath")
                Install((string)values[0]);
            Print(name, member + (method.ReturnType == typeof(void) ? " done" : " = " + Show(result)));
            return;
        }
        PropertyInfo property = obj.GetType().GetProperty(member);
        if (property == null)
            throw new ArgumentException("no " + member + " taking " + args.Length + " arguments");
        Print(name, member + " = " + Show(property.GetValue(obj)));
    }

    /// <summary>The typed words as the method's arguments, or null when they do not fit it.</summary>
    static object[] Arguments(object obj, ParameterInfo[] parameters, string[] args)
    {
        bool restIsText = parameters.Length > 0 && (parameters.Last().ParameterType == typeof(string)
            || parameters.Last().ParameterType == typeof(SimplSharpString) || parameters.Last().ParameterType == typeof(string[]));
        if (args.Length != parameters.Length && !(restIsText && args.Length >= parameters.Length - 1))
            return null;
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            Type type = parameters[i].ParameterType;
            bool last = i == parameters.Length - 1;
            string text = last && restIsText ? string.Join(" ", args.Skip(i)) : args[i];
            text = text.Replace("\\r", "\r");
            try
            {
                if (type == typeof(string))
                    values[i] = text;
                else if (type == typeof(string[]))
                    values[i] = args.Skip(i).ToArray();
                else if (type == typeof(SimplSharpString))
                    values[i] = new SimplSharpString(text);
                else if (type == typeof(IPAddress))
                    values[i] = IPAddress.Parse(text);
                else if (type == typeof(AudioVideoExtender))
                    values[i] = ((AAudioVideoSwitcher)obj).Extenders.First(e => e.ApiIdentifier == text);
                else if (type == typeof(AudioVideoExtenderPort))
                    values[i] = ((AAudioVideoSwitcher)obj).Extenders.SelectMany(e => e.Ports).First(p => p.Id == text);
                else
                    values[i] = Convert.ChangeType(text, type);
            }
            catch (Exception)
            {
                return null;
            }
        }
        return values;
    }

    /// <summary>Assigns every delegate property and event of the object a handler that prints what arrives.</summary>
    static void Report(string name, object obj)
    {
        foreach (PropertyInfo property in obj.GetType().GetProperties().Where(p => typeof(Delegate).IsAssignableFrom(p.PropertyType) && p.CanWrite))
            property.SetValue(obj, Printer(property.PropertyType, name + "." + property.Name));
        foreach (EventInfo evt in obj.GetType().GetEvents())
            evt.AddEventHandler(obj, Printer(evt.EventHandlerType, name + "." + evt.Name));
    }

    static Delegate Printer(Type delegateType, string source)
    {
        ParameterExpression[] parameters = delegateType.GetMethod("Invoke").GetParameters()
            .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        Expression values = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
        Expression call = Expression.Call(typeof(Program).GetMethod("Arrived", BindingFlags.NonPublic | BindingFlags.Static), Expression.Constant(source), values);
        return Expression.Lambda(delegateType, call, parameters).Compile();
    }

    static void Arrived(string source, object[] values)
    {
        // A sender argument is the object itself; the values after it are what arrived.
        Print(source, string.Join(", ", values.Where(v => !_objects.ContainsValue(v)).Select(Show)));
    }

    static string Show(object value)
    {
        if (value is EventArgs)
            return JsonConvert.SerializeObject(value);
        if (value is AudioVideoExtender)
            return string.Format("volume {0}, muted {1}", ((AudioVideoExtender)value).Volume, ((AudioVideoExtender)value).Muted);
        if (value is AudioVideoExtenderPort)
            return ((AudioVideoExtenderPort)value).Id;
        return value == null ? "null" : value.ToString().Replace("\r", "\\r");
    }

    /// <summary>
    /// Puts the web page that ships with the library into the driver's folder on the processor: a
    /// path starting with / is that folder, any other is a folder under /user/Data/UsedThirdPartyDrivers.
    /// </summary>
    static void Install(string driverPath)
    {
        string folder = driverPath.StartsWith("/") ? driverPath : "/user/Data/UsedThirdPartyDrivers/" + driverPath;
        string target = StandInSettings.MapPath(folder + "/webview");
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "webview")))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
    }

    static Type FindType(string name)
    {
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            Type type;
            try
            {
                type = Assembly.LoadFrom(file).GetTypes().FirstOrDefault(t => t.FullName == name || t.FullName.EndsWith("." + name));
            }
            catch (Exception)
            {
                continue;
            }
            if (type != null)
                return type;
        }
        throw new ArgumentException("no type " + name);
    }

    static void Print(string source, string message)
    {
        CrestronConsole.PrintLine("host " + source + ": " + message);
    }
}
