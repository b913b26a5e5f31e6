using System.Collections.Generic;
using System.Linq;
using System.Text;
using Fclp;

namespace Ec2Config.DomainJoin.Parser
{
    internal class Ec2ConfigCommandLineParser : FluentCommandLineParser
    {
        /// <summary>
        /// Help text lists options in setup order, one blank line after each; any option without a
        /// long name makes the whole call throw.
        /// </summary>
        public string BuildHelpText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            foreach (var op in Options)
            {
                // always require long option to publish help text
                if (!op.HasLongName) throw new System.ArgumentException("Command line must have long option");

                // Options registered through the base Setup have no extent, so they fall back to
                // defaults: shown, not nested.
                CommandLineOptionExtent ext = GetCommandLineOptionExtent(op.LongName);

                if (ext.IsExcludeFromHelp) 
                {
                    continue;
                }

                // Nested commands keep a single space before the description, while top-level ones
                // get two tabs so descriptions line up.
                var messageFormat = ext.IsNestedCommand ? "{0}\t--{1} {2}" : "{0}\t--{1}\t\t{2}";
                sb.AppendFormat(messageFormat, ext.Indent, op.LongName, op.Description).AppendLine().AppendLine();
            }

            return sb.ToString();
        }

        public ICommandLineOptionFluent<T> Setup<T>(string longOption, bool excludeFromHelp)
        {
            return Setup<T>(longOption, 0, excludeFromHelp);
        }

        /// <summary>
        /// Records help metadata before registering; if a long name is set up twice, only the first
        /// extent is ever found.
        /// </summary>
        public ICommandLineOptionFluent<T> Setup<T>(string longOption, int nestedLevel, bool excludeFromHelp = false)
        {
            var commandExtent = new CommandLineOptionExtent
            {
                LongName = longOption,
                IsExcludeFromHelp = excludeFromHelp,
                NestedLevel = nestedLevel
            };

            commandExtents.Add(commandExtent);

            return base.Setup<T>(longOption);
        }

        private readonly List<CommandLineOptionExtent>  commandExtents = new List<CommandLineOptionExtent>();

        private CommandLineOptionExtent GetCommandLineOptionExtent(string longName)
        {
            // Lookup is a linear scan by exact, case-sensitive long name.
            var commandExtent = commandExtents.FirstOrDefault(c => c.LongName == longName);
            if (commandExtent == null)
            {
                // if extension information was not provided use default values
                commandExtent = new CommandLineOptionExtent {LongName = longName};
            }

            return commandExtent;
        }
    }
}
