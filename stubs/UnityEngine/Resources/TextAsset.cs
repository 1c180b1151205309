// Stand-in for Unity's TextAsset: a text or data file under Resources (`.json`, `.txt`, `.bytes`...).
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(string name, byte[] bytes) { this.name = name; _bytes = bytes; }

        public string text => Encoding.UTF8.GetString(_bytes).TrimStart('\uFEFF');
        public byte[] bytes => (byte[])_bytes.Clone();
        public long dataSize => _bytes.Length;
        public override string ToString() => text;
    }
}
