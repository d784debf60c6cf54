namespace ViewerApp
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Controls;

    /// <summary>
    /// Represents attribute to store all configuration parameters from command line, ini file, windows registry
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public class ConfigProperty : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigProperty"/> class.
        /// </summary>
        /// <param name="configType">The ConfigTypes.</param>
        public ConfigProperty(ConfigType configType)
        {
            this.ConfigType = configType;
        }

        public ConfigType ConfigType;
        /// <summary>
        /// The documentation description
        /// </summary>
        public string Description = "";
        /// <summary>
        /// Determines if this parameter can be set by configuration file
        /// </summary>
        public bool LoadableFromPersistentStore;
        /// <summary>
        /// Determines if this parameter can be written to a connection file
        /// </summary>
        public bool ConnectionFileSavable;
        /// <summary>
        /// Determines the name of a parameter associated to the command line argument
        /// </summary>
        public string CommandLineAttributeName;
        /// <summary>
        /// Determines the name of a parameter associated to the connection file
        /// </summary>
        public string ConnectionFileAttributeName;
        /// <summary>
        /// Determines if a parameter is hidden from the print help function
        /// </summary>
        public bool CommandLineHidden;

        /// <summary>
        /// Method which resolve a string value and saves the result to the backing property
        /// </summary>
        public Action<string> ParseValue { get; private set; }

        /// <summary>
        /// Method which creates the parser based on the information in the ConfigProperty
        /// </summary>
        public void MakeParser(PropertyInfo field, object Target)
        {
            // ParseValue stays null until this runs. The parser captures the property and the
            // target.
            this.ParseValue = (v) =>
            {
                // Only uint, bool and string properties are supported. Other types throw
                // NotSupportedException when a value is parsed, not when the parser is made.
                Type t = field.PropertyType;
                if (t == typeof(uint))
                {
                    // uint.Parse throws on null, on negatives such as "-1", and on text.
                    field.SetValue(Target, uint.Parse(v));
                }
                else if (t == typeof(bool))
                {
                    // Any non-null value other than "false" (in any case) sets true, so "0" or
                    // "no" also give true. Null gives false.
                    field.SetValue(Target, v != null && v.ToLower() != "false");
                }
                else if (t == typeof(string))
                {
                    field.SetValue(Target, v);
                }
                else
                    throw new NotSupportedException();
            };
        }
    }
}
