namespace MovieDB.Properties
{
    /// <summary>
    /// Where the catalogue keeps its data: a folder under the user's application data folder,
    /// the XML database file in it and the folder of cover images beside that file.
    /// </summary>
    internal sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        public string DataDir { get; } = "MovieDB";

        public string Database { get; } = "movies.xml";

        public string ImageDir { get; } = "Covers";
    }
}
