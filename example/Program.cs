using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Example
{
    /// <summary>
    /// Runs one public method of Business.dll: Example.exe Class.Method [args], e.g.
    /// SystemInfo.Printers.GetPrinters or ConfHistoryBusiness.GetConfHistoryData 12 2026.
    /// "null" stands for a null argument. An instance method takes its constructor's arguments first.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe Class.Method [args]");
                return 2;
            }
            Assembly business = typeof(Business.Util).Assembly;
            int dot = args[0].LastIndexOf('.');
            string typeName = args[0].Substring(0, dot), methodName = args[0].Substring(dot + 1);
            Type type = business.GetType("Business." + typeName) ?? business.GetType(typeName);
            if (type == null)
            {
                Console.Error.WriteLine("no class " + typeName);
                return 2;
            }
            string[] values = args.Skip(1).ToArray();
            foreach (MethodInfo method in type.GetMethods().Where(m => m.Name == methodName && !m.IsGenericMethod))
            {
                ParameterInfo[] parameters = method.GetParameters();
                object target = null;
                int skip = 0;
                if (!method.IsStatic)
                {
                    ConstructorInfo constructor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length + parameters.Length == values.Length);
                    if (constructor == null)
                        continue;
                    skip = constructor.GetParameters().Length;
                    target = constructor.Invoke(Convert(constructor.GetParameters(), values.Take(skip).ToArray()));
                }
                else if (parameters.Length != values.Length)
                    continue;
                Print(method.Invoke(target, Convert(parameters, values.Skip(skip).ToArray())));
                return 0;
            }
            Console.Error.WriteLine("no method " + methodName + " taking " + values.Length + " arguments");
            return 2;
        }

        static object[] Convert(ParameterInfo[] parameters, string[] values)
        {
            return parameters.Select((p, i) => values[i] == "null" ? null
                : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, values[i])
                : System.Convert.ChangeType(values[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        }

        static void Print(object result)
        {
            if (result is IDictionary)
            {
                foreach (DictionaryEntry entry in (IDictionary)result)
                    Console.WriteLine(entry.Key + ": " + entry.Value);
            }
            else if (result is IEnumerable && !(result is string))
            {
                bool first = true;
                foreach (object row in (IEnumerable)result)
                {
                    if (!first)
                        Console.WriteLine();
                    first = false;
                    Print(row);
                }
            }
            else if (result == null || result is string || result.GetType().IsPrimitive || result is DateTime)
                Console.WriteLine(result == null ? "(null)" : result);
            else
                foreach (PropertyInfo property in result.GetType().GetProperties())
                {
                    object value = property.GetValue(result);
                    if (value is IEnumerable && !(value is string))
                        foreach (object item in (IEnumerable)value)
                            Console.WriteLine(Pair(item));
                    else if (value != null && value.GetType().IsValueType && !value.GetType().IsPrimitive && !value.GetType().IsEnum && !(value is DateTime))
                        foreach (FieldInfo field in value.GetType().GetFields())
                            Console.WriteLine(property.Name + "." + field.Name + ": " + field.GetValue(value));
                    else
                        Console.WriteLine(property.Name + ": " + value);
                }
        }

        /// <summary>An item with a Name and a Value, such as a PowerShell property, as "Name: Value".</summary>
        static string Pair(object item)
        {
            PropertyInfo name = item.GetType().GetProperty("Name"), value = item.GetType().GetProperty("Value");
            return name != null && value != null ? name.GetValue(item) + ": " + value.GetValue(item) : System.Convert.ToString(item);
        }
    }
}
