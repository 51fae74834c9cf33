using System.Collections.Generic;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// A captured registry: its keys are the hives, such as HKEY_LOCAL_MACHINE, and paths split on '\'.
    /// </summary>
    public class TRegistry
    {
        private readonly TRegKey root = new TRegKey(string.Empty);

        public List<TRegKey> Keys { get { return root.SubKeys; } }

        public bool TryGetKey(string path, out TRegKey key)
        {
            key = root;
            foreach (string name in path.Split('\\'))
            {
                if (!key.TryGetSubKey(name, out key))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the keys that are missing along the path and returns the last one.
        /// </summary>
        public TRegKey CreateKey(string path)
        {
            TRegKey key = root;
            foreach (string name in path.Split('\\'))
            {
                TRegKey subKey;
                if (!key.TryGetSubKey(name, out subKey))
                {
                    subKey = new TRegKey(name);
                    key.SubKeys.Add(subKey);
                }
                key = subKey;
            }
            return key;
        }
    }
}
