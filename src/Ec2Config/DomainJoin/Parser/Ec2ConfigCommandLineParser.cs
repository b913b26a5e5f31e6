using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Fclp;
using Fclp.Internals;

namespace Ec2Config.DomainJoin.Parser
{
    /// <summary>
    ///     This is simple extension to FluentCommmandLineParser to help with 
    ///     building better help text with support for nested commands that can be
    ///     parsed with quotes to strings.
    /// </summary>
    internal class Ec2ConfigCommandLineParser : FluentCommandLineParser
    {
        /// <summary>
        ///     List of command extensions, which will be used to evaluate options
        ///     whether they should be rendered as part of help and whether they 
        ///     are nested commands or not.
        /// </summary>
        private readonly List<CommandLineOptionExtent> commandExtents = new List<CommandLineOptionExtent>();
        
        /// <summary>
        ///     Generates own help text version.
        ///     Help text lists options in setup order, one blank line after each; any option without a
        ///     long name makes the whole call throw.
        /// </summary>
        /// <returns>String representation of all available command line options.</returns>
        public string BuildHelpText()
        {
            var builder = new StringBuilder();

            builder.AppendLine();

            foreach (ICommandLineOption option in Options)
            {
                // Funky but helpers will not work in case command line option has no --long version.
                // always require long option to publish help text
                //
                if (!option.HasLongName)
                {
                    // Extents are matched by long name, so an option without one could never be
                    // looked up or formatted.
                    throw new ArgumentException("Command line must have long option");
                }

                // Options registered through the base Setup have no extent. They get a default
                // one, so they are shown, unnested.
                CommandLineOptionExtent commandExtent = GetCommandLineOptionExtent(option.LongName);

                // Don't include options labeled to exclude from help.
                //
                if (commandExtent.IsExcludeFromHelp)
                {
                    continue;
                }

                // Output extra nested level for each child command.
                //
                string format = commandExtent.IsNestedCommand
                                    ? "{0}\t--{1} {2}"
                                    : "{0}\t--{1}\t\t{2}";

                // Nested options get one space before the description, and top-level ones get two
                // tabs to line descriptions up. Each entry is followed by a blank line. A level-1
                // option "x" renders as "\t\t--x desc".
                builder.AppendFormat(
                    format,
                    commandExtent.Indent,
                    option.LongName,
                    option.Description)
                    .AppendLine()
                    .AppendLine();
            }

            return builder.ToString();
        }

        /// <summary>
        ///     This method is identical to original setup with except it allows
        ///     us to indent the nested command options in help.
        /// </summary>
        /// <typeparam name="T">This is just a dummy T as in the base when it allows
        ///     fluent client to store the value which we don't need.</typeparam>
        /// <param name="longOption">Command line option</param>
        /// <param name="excludeFromHelp">If set to true then we won't be rendering it in control help.</param>
        /// <returns>Original base setup.</returns>
        public ICommandLineOptionFluent<T> Setup<T>(string longOption, bool excludeFromHelp)
        {
            // Shorthand for a top-level option at nesting level 0.
            return Setup<T>(longOption, 0, excludeFromHelp);
        }

        /// <summary>
        /// Records the help metadata and then registers with the base parser. Setting up the same
        /// long name twice adds a second extent that help never uses.
        /// </summary>
        public ICommandLineOptionFluent<T> Setup<T>(string longOption, int nestedLevel, bool excludeFromHelp = false)
        {
            var extent = new CommandLineOptionExtent
                             {
                                 LongName = longOption,
                                 IsExcludeFromHelp = excludeFromHelp,
                                 NestedLevel = nestedLevel
                             };
            commandExtents.Add(extent);

            return base.Setup<T>(longOption);
        }

        private CommandLineOptionExtent GetCommandLineOptionExtent(string longName)
        {
            // The first registered extent wins when a long name was set up more than once.
            // Lookup is a linear scan by exact, case-sensitive long name.
            CommandLineOptionExtent extent = commandExtents.FirstOrDefault(c => c.LongName == longName);
            if (extent == null)
            {
                // if extension information was not provided use default values
                extent = new CommandLineOptionExtent();
                extent.LongName = longName;
            }

            return extent;
        }
    }
}
