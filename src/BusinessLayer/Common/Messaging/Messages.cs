/*
 * Looks up message texts by key in the resources embedded under this class's full name; an unknown
 * key gives null.
 */
using System.Resources;

namespace BusinessLayer.Common.Messaging
{
    public static class Messages
    {
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Messages));

        public static string GetText(string key)
        {
            return resourceManager.GetString(key);
        }
    }
}
