// Stand-in for the Unity engine: assets under Assets/Resources. Only text assets ship, so only they are found.
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Loads assets by path under Assets/Resources. A TextAsset is read from a .json, .txt or
    /// .bytes file; no other kind of asset ships, so those loads find nothing.
    /// </summary>
    public static class Resources
    {
        private static readonly string[] TextExtensions = { ".json", ".txt", ".bytes" };

        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(TextAsset) || string.IsNullOrEmpty(path))
                return null;
            string basePath = Path.Combine(Application.dataPath, "Resources", path);
            foreach (string extension in TextExtensions)
            {
                string file = basePath + extension;
                if (File.Exists(file))
                    return (T)(Object)new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
            }
            return null;
        }

        /// <summary>Only text assets ship, and no caller loads them in bulk, so nothing is found.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            return new T[0];
        }
    }

    /// <summary>A text or binary file among the resources.</summary>
    public class TextAsset : Object
    {
        private readonly byte[] data;

        internal TextAsset(byte[] data)
        {
            this.data = data;
        }

        /// <summary>The file's bytes.</summary>
        public byte[] bytes
        {
            get { return (byte[])data.Clone(); }
        }

        /// <summary>The file as UTF-8 text, without a byte order mark.</summary>
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
    }
}
