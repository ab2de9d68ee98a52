using System;

namespace Belmeto.CommandLine
{
    /// <summary>
    /// Describes a command class. Metadata only: Hidden keeps the command out of help texts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class CommandLineManagerAttribute : Attribute
    {
        public string ApplicationName { get; set; }
        public bool Hidden { get; set; }
    }

    /// <summary>
    /// One verb that runs the class. Hidden verbs run too; Hidden only keeps them out of help.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommandLineVerbAttribute : Attribute
    {
        public CommandLineVerbAttribute(string verb)
        {
            Verb = verb ?? throw new ArgumentNullException(nameof(verb));
        }

        public string Verb { get; }
        public bool Hidden { get; set; }

        public override string ToString() => Verb;
    }

    /// <summary>
    /// The property that receives the CommandLineVerbAttribute of the verb that was used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineVerbIdentifierAttribute : Attribute
    {
    }

    /// <summary>
    /// The method that runs the command. A string[] parameter gets the arguments after the verb.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandLineAutorunMethodAttribute : Attribute
    {
    }
}
