using System;

namespace Calrevel.Sys.Registry.RegistryKey
{
    /// <summary>
    /// Keeps a T in a string key: toText turns the value into the stored text, and parse turns the
    /// text back.
    /// </summary>
    public class CustomParserRegistryKey<T> : IRegistryKey<T>
    {
        private readonly Func<T, string> _toText;
        private readonly Func<string, T> _parse;
        private readonly IRegistryKey<string> _key;

        public CustomParserRegistryKey(Func<T, string> toText, Func<string, T> parse, IRegistryKey<string> key)
        {
            _toText = toText;
            _parse = parse;
            _key = key;
        }

        public bool Exists()
        {
            return _key.Exists();
        }

        public T Read()
        {
            return _parse(_key.Read());
        }

        public void Write(T value)
        {
            _key.Write(_toText(value));
        }

        public void Delete()
        {
            _key.Delete();
        }
    }
}
