/*
 * Help metadata for one option: its long name, whether it is hidden from help, and its nesting
 * depth, which gives a tab indent per level.
 */
namespace Ec2Config.DomainJoin.Parser
{
    internal class CommandLineOptionExtent
    {
        public string LongName { get; set; }

        public bool IsExcludeFromHelp { get; set; }

        public int NestedLevel { get; set; }

        public string Indent
        {
            get { return new string('\t', NestedLevel); }
        } 
        
        public bool IsNestedCommand
        {
            get
            {
                return NestedLevel > 0;
            }
        }
    }
}
