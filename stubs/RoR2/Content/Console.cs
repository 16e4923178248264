// Stand-in for the game's console: [ConCommand] methods found in the loaded assemblies and the host call that runs a typed line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Only None exists here. The game's flags, such as Cheat and ExecuteOnServer, and the checks
    /// they drive are absent.
    /// </summary>
    [Flags] public enum ConVarFlags { None = 0 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName, helpText = "";
        public ConVarFlags flags;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;
        internal StringBuilder output;
        public void Log(string message) { Debug.Log(message); output?.AppendLine(message); }
    }

    public class Console : MonoBehaviour
    {
        static readonly Dictionary<string, (MethodInfo method, ConCommandAttribute attribute)> commands = new Dictionary<string, (MethodInfo, ConCommandAttribute)>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static string Run(string commandLine, NetworkUser sender = null)
        {
            Scan();
            var words = Split(commandLine ?? "");
            if (words.Count == 0) return "";
            var args = new ConCommandArgs { commandName = words[0], userArgs = words.Skip(1).ToList(), sender = sender, output = new StringBuilder() };
            if (!commands.TryGetValue(args.commandName, out var command)) args.Log("Command \"" + args.commandName + "\" not found.");
            else
            {
                try { command.method.Invoke(null, new object[] { args }); }
                catch (TargetInvocationException e) { args.Log("Command \"" + args.commandName + "\" failed: " + e.InnerException?.Message); }
            }
            return args.output.ToString().TrimEnd('\r', '\n');
        }

        static void Scan()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly) || assembly.IsDynamic) continue;
                if (assembly != typeof(Console).Assembly && !assembly.GetReferencedAssemblies().Any(n => n.Name == "RoR2")) continue;
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                {
                    var p = method.GetParameters();
                    if (p.Length != 1 || p[0].ParameterType != typeof(ConCommandArgs)) continue;
                    foreach (var attribute in method.GetCustomAttributes<ConCommandAttribute>()) commands[attribute.commandName] = (method, attribute);
                }
            }
        }

        /// <summary>
        /// Only whitespace and double quotes split words, so a semicolon stays inside a word,
        /// whereas the game's console treats it as a separator between commands.
        /// </summary>
        static List<string> Split(string line)
        {
            var words = new List<string>(); var word = new StringBuilder(); bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
