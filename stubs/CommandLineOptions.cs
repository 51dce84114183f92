// Stand-in for the platform SDK's command-line parser (Obrotro.Fma.Sdk.Utilities.CommandLineOptions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>
    /// Options start with - or / and match any case; "?|Help" names alternatives of one option.
    /// A typed option takes the next argument, converted to its type.
    /// </summary>
    public class CommandLineOptions
    {
        private readonly List<Option> _options = new List<Option>();
        private readonly HashSet<Option> _present = new HashSet<Option>();

        public string UsageHeader { get; set; }

        public string UsageOptionsHeader { get; set; }

        public CommandLineOptions Add(string names, Action action, string help = null)
        {
            _options.Add(new Option(names, null, help, null, value => action()));
            return this;
        }

        public CommandLineOptions Add<T>(string name, string argName, Action<T> action, string help = null, string moveAfterOption = null)
        {
            _options.Add(new Option(name, argName, help, moveAfterOption, value =>
            {
                T converted;
                try
                {
                    converted = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid value '{0}' for option -{1}", value, name), ex);
                }
                action(converted);
            }));
            return this;
        }

        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var option = arg.Length > 1 && (arg[0] == '-' || arg[0] == '/') ? Find(arg.Substring(1)) : null;
                if (option == null)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Unknown option '{0}'", arg));
                }

                string value = null;
                if (option.ArgName != null)
                {
                    if (++i >= args.Length)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Option {0} needs a value ({1})", arg, option.ArgName));
                    }
                    value = args[i];
                }

                _present.Add(option);
                option.Action(value);
            }
        }

        public bool Present(string name)
        {
            var option = Find(name);
            return option != null && _present.Contains(option);
        }

        public string UsageText()
        {
            var ordered = new List<Option>();
            foreach (var option in _options.Where(o => o.Help != null && o.MoveAfter == null))
            {
                ordered.Add(option);
            }

            // An option placed after another goes after that one and after those already placed there.
            foreach (var option in _options.Where(o => o.Help != null && o.MoveAfter != null))
            {
                var anchor = ordered.FindIndex(o => o.Names.Contains(option.MoveAfter, StringComparer.OrdinalIgnoreCase));
                ordered.Insert(anchor < 0 ? ordered.Count : anchor + 1, option);
            }

            var text = new StringBuilder();
            if (UsageHeader != null)
            {
                text.AppendLine(UsageHeader).AppendLine();
            }
            if (UsageOptionsHeader != null)
            {
                text.AppendLine(UsageOptionsHeader);
            }

            var lefts = ordered.Select(o => string.Join(" | ", o.Names.Select(n => "-" + n)) + (o.ArgName == null ? string.Empty : " <" + o.ArgName + ">")).ToList();
            var width = lefts.Count == 0 ? 0 : lefts.Max(l => l.Length);
            for (int i = 0; i < ordered.Count; i++)
            {
                text.AppendLine("  " + lefts[i].PadRight(width) + "  " + ordered[i].Help);
            }
            return text.ToString();
        }

        private Option Find(string name)
        {
            return _options.FirstOrDefault(o => o.Names.Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        private sealed class Option
        {
            internal Option(string names, string argName, string help, string moveAfter, Action<string> action)
            {
                Names = names.Split('|');
                ArgName = argName;
                Help = help;
                MoveAfter = moveAfter;
                Action = action;
            }

            internal string[] Names { get; }
            internal string ArgName { get; }
            internal string Help { get; }
            internal string MoveAfter { get; }
            internal Action<string> Action { get; }
        }
    }
}
