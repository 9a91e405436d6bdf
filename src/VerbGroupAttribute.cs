/*
 * Tags a command class with the group name that Program matches against the first command-line
 * word.
 */
using CommandLine;
using System;

namespace roustabout {
    [AttributeUsage(AttributeTargets.Class)]
    public class VerbGroupAttribute : Attribute {
        public VerbGroupAttribute(string group) {
            this.Group = group;
        }

        public string Group { get; }
    }
}
