namespace ViewerApp
{
    /// <summary>
    /// Each subkey is params, so callers may omit it and pass an empty array.
    /// </summary>
    interface ISettingSaver
    {
        string Load(string name, params string[] subkey);
        string[] LoadList(string name, params string[] subkey);
        void Save(string name, object value, params string[] subkey);
        void SaveList(string name, string[] value, params string[] subkey);
    }
}
