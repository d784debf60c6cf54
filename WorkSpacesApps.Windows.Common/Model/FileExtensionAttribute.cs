/*
 * Defines an attribute that attaches one file extension string to a field, at most once per field.
 */
using System;

namespace WorkSpacesApps.Windows.Common.Model
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class FileExtensionAttribute : Attribute
    {
        public string FileExtension { get; }

        public FileExtensionAttribute(string fileExtension)
        {
            FileExtension = fileExtension;
        }
    }
}
