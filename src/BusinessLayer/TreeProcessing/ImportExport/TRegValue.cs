namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// A registry value; a key's default value is named "@".
    /// </summary>
    public class TRegValue
    {
        public TRegValue(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; set; }
        public string Text { get; set; }
    }
}
