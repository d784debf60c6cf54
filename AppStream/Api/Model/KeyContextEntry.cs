/*
 * A single key and value pair with lowercase property names.
 */
namespace AppStream.Api.Model
{
    public class KeyContextEntry
    {
        public string key { get; set; }

        public string value { get; set; }
    }
}
