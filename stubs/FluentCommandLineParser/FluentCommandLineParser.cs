// Stand-in for the FluentCommandLineParser library (Fclp), which no package registry serves: a
// small working parser with only the members this program calls (src/Ec2Config/DomainJoin/Parser).
// Written from those callers; it is not the library's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Fclp.Internals;
using Fclp.Internals.Extensions;

namespace Fclp
{
    /// <summary>An option as the parser and the help text see it.</summary>
    public interface ICommandLineOption
    {
        bool HasLongName { get; }
        string LongName { get; }
        bool HasShortName { get; }
        string ShortName { get; }
        string Description { get; }
    }

    /// <summary>The fluent set-up of one option whose value is a <typeparamref name="T"/>.</summary>
    public interface ICommandLineOptionFluent<T>
    {
        /// <summary>Called with the parsed value, or with the default when the option is left out.</summary>
        ICommandLineOptionFluent<T> Callback(Action<T> callback);

        ICommandLineOptionFluent<T> WithDescription(string description);

        /// <summary>Without a default, an option left out calls no callback.</summary>
        ICommandLineOptionFluent<T> SetDefault(T value);
    }

    public interface IHelpCommandLineOption
    {
        /// <summary>Writes the usage (every option with its description) to the console.</summary>
        void ShowHelp(IEnumerable<ICommandLineOption> options);
    }

    public interface IHelpCommandLineOptionFluent
    {
        /// <summary>Called with the usage text when a help argument is given.</summary>
        IHelpCommandLineOptionFluent Callback(Action<string> callback);
    }

    public interface ICommandLineParserResult
    {
        bool HasErrors { get; }
        bool HelpCalled { get; }

        /// <summary>One line per error, each naming the argument at fault; empty without errors.</summary>
        string ErrorText { get; }
    }

    /// <summary>
    /// Parses <c>--long-name value</c>, <c>-s value</c> and, for list options, <c>--name v1 v2 ...</c>
    /// (every following argument up to the next option).
    /// </summary>
    public class FluentCommandLineParser
    {
        private readonly List<CommandLineOption> options = new List<CommandLineOption>();
        private readonly HelpOption helpOption = new HelpOption();

        /// <summary>Whether option names must match in case. Default true.</summary>
        public bool IsCaseSensitive { get; set; } = true;

        /// <summary>The options in the order they were set up.</summary>
        public IEnumerable<ICommandLineOption> Options
        {
            get { return options.Cast<ICommandLineOption>(); }
        }

        public IHelpCommandLineOption HelpOption
        {
            get { return helpOption; }
        }

        public ICommandLineOptionFluent<T> Setup<T>(string longOption)
        {
            var option = new CommandLineOption<T>(null, longOption);
            options.Add(option);
            return option;
        }

        public ICommandLineOptionFluent<T> Setup<T>(char shortOption, string longOption)
        {
            var option = new CommandLineOption<T>(shortOption.ToString(), longOption);
            options.Add(option);
            return option;
        }

        /// <summary>Names that ask for help after -, -- or /, e.g. "h", "help", "?".</summary>
        public IHelpCommandLineOptionFluent SetupHelp(params string[] helpArgs)
        {
            helpOption.Names = helpArgs ?? new string[0];
            return helpOption;
        }

        public ICommandLineParserResult Parse(string[] args)
        {
            var result = new CommandLineParserResult();
            var comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var given = new Dictionary<CommandLineOption, List<string>>();
            args = args ?? new string[0];

            // An argument names an option or help when it starts with '-', or with '/' followed by
            // a known name (any other '/' argument, such as a path, is a value).
            Func<string, bool> isHelp = arg => helpOption.Names.Any(h => string.Equals(h, arg.OptionName(), comparison));
            Func<string, CommandLineOption> find = arg => arg.OptionName() == null ? null : options.FirstOrDefault(o =>
                string.Equals(o.LongName, arg.OptionName(), comparison) || string.Equals(o.ShortName, arg.OptionName(), comparison));
            Func<string, bool> isOption = arg => arg.StartsWith("-", StringComparison.Ordinal) || isHelp(arg) || find(arg) != null;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (isHelp(arg))
                {
                    result.HelpCalled = true;
                    continue;
                }

                if (!isOption(arg))
                {
                    result.Errors.Add(string.Format("Unexpected argument '{0}'.", arg));
                    continue;
                }

                // The values are the following arguments up to the next option: one for a single
                // value, all of them for a list (and for an unknown option, so that they are skipped).
                CommandLineOption option = find(arg);
                var values = new List<string>();
                while (i + 1 < args.Length && !isOption(args[i + 1]) && (option == null || option.IsList || values.Count == 0))
                {
                    values.Add(args[++i]);
                }

                if (option == null)
                {
                    result.Errors.Add(string.Format("Option '{0}' is not recognised.", arg));
                }
                else if (values.Count == 0)
                {
                    result.Errors.Add(string.Format("Option '{0}' needs a value.", arg));
                }
                else
                {
                    given[option] = values;
                }
            }

            // Callbacks run in setup order; an option left out gets its default, if it has one.
            foreach (var option in options)
            {
                List<string> values;
                string error = given.TryGetValue(option, out values) ? option.Bind(values) : option.BindDefault();
                if (error != null)
                {
                    result.Errors.Add(error);
                }
            }

            if (result.HelpCalled)
            {
                helpOption.Invoke(Options);
            }

            return result;
        }
    }
}

namespace Fclp.Internals
{
    /// <summary>What the parser needs of an option, whatever its value type.</summary>
    internal abstract class CommandLineOption : ICommandLineOption
    {
        public string ShortName { get; protected set; }
        public string LongName { get; protected set; }
        public string Description { get; protected set; }
        public bool HasShortName { get { return !string.IsNullOrEmpty(ShortName); } }
        public bool HasLongName { get { return !string.IsNullOrEmpty(LongName); } }
        public abstract bool IsList { get; }

        /// <summary>Converts the values and calls the callback; returns an error text, or null.</summary>
        public abstract string Bind(List<string> values);

        /// <summary>Calls the callback with the default, if one was set; returns null.</summary>
        public abstract string BindDefault();
    }

    internal class CommandLineOption<T> : CommandLineOption, ICommandLineOptionFluent<T>
    {
        private Action<T> callback;
        private T defaultValue;
        private bool hasDefault;

        public CommandLineOption(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        /// <summary>A List&lt;X&gt; option takes several values.</summary>
        public override bool IsList
        {
            get { return typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(List<>); }
        }

        public ICommandLineOptionFluent<T> Callback(Action<T> action)
        {
            callback = action;
            return this;
        }

        public ICommandLineOptionFluent<T> WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public ICommandLineOptionFluent<T> SetDefault(T value)
        {
            defaultValue = value;
            hasDefault = true;
            return this;
        }

        public override string Bind(List<string> values)
        {
            T value;
            try
            {
                if (IsList)
                {
                    var itemType = typeof(T).GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(typeof(T));
                    values.ForEach(v => list.Add(Convert.ChangeType(v, itemType, CultureInfo.InvariantCulture)));
                    value = (T)list;
                }
                else
                {
                    value = (T)Convert.ChangeType(values[0], typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return string.Format("Option '{0}' has a wrong value: {1}", LongName ?? ShortName, e.Message);
            }

            callback?.Invoke(value);
            return null;
        }

        public override string BindDefault()
        {
            if (hasDefault)
            {
                callback?.Invoke(defaultValue);
            }

            return null;
        }
    }

    internal class HelpOption : IHelpCommandLineOption, IHelpCommandLineOptionFluent
    {
        private Action<string> callback;

        public string[] Names { get; set; } = new string[0];

        public IHelpCommandLineOptionFluent Callback(Action<string> action)
        {
            callback = action;
            return this;
        }

        public void Invoke(IEnumerable<ICommandLineOption> options)
        {
            callback?.Invoke(BuildUsage(options));
        }

        public void ShowHelp(IEnumerable<ICommandLineOption> options)
        {
            Console.WriteLine(BuildUsage(options));
        }

        private static string BuildUsage(IEnumerable<ICommandLineOption> options)
        {
            var builder = new StringBuilder("Usage:").AppendLine();
            foreach (var option in options)
            {
                string names = (option.HasShortName ? "-" + option.ShortName + ", " : string.Empty)
                               + (option.HasLongName ? "--" + option.LongName : string.Empty);
                builder.AppendFormat("\t{0}\t{1}", names, option.Description).AppendLine();
            }

            return builder.ToString();
        }
    }

    internal class CommandLineParserResult : ICommandLineParserResult
    {
        public List<string> Errors { get; } = new List<string>();
        public bool HelpCalled { get; set; }
        public bool HasErrors { get { return Errors.Count > 0; } }
        public string ErrorText { get { return string.Join(Environment.NewLine, Errors); } }
    }
}

namespace Fclp.Internals.Extensions
{
    internal static class ArgumentExtensions
    {
        /// <summary>
        /// The name after the prefix "--", "-" or "/", or null when the argument has no such prefix
        /// or nothing after it.
        /// </summary>
        public static string OptionName(this string arg)
        {
            foreach (var prefix in new[] { "--", "-", "/" })
            {
                if (arg.StartsWith(prefix, StringComparison.Ordinal) && arg.Length > prefix.Length)
                {
                    return arg.Substring(prefix.Length);
                }
            }

            return null;
        }
    }
}
