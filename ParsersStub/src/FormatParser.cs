using System.Text;

namespace ParsersStub
{
    /// <summary>
    /// Base of DexParser, ApkParser, ManifestParser, ElfParser and MachoParser.
    /// Subclasses hide LoadFromStream with `new` (narrower return type) and override TryLoad with a
    /// covariant return type (C# 9 / .NET 5 or later).
    /// </summary>
    public abstract class FormatParser : IDisposable
    {
        /// <summary>
        /// 1. wrap the stream in a BinaryReader that leaves it open; 2. TryLoad;
        /// 3. null => return null without closing or moving the stream, which callers reuse;
        /// 4. otherwise call the file's Load() and return the loaded file.
        /// Exceptions from TryLoad/Load propagate. No seeking here: TryLoad rewinds to 0 itself.
        /// </summary>
        public ParsedFile? LoadFromStream(Stream file, bool leaveOpen)
        {
            using var reader = new BinaryReader(file, Encoding.UTF8, true);
            ParsedFile? result = TryLoad(reader, leaveOpen);
            if (result == null)
                return null;
            try
            {
                result.InvokeLoad();
            }
            catch
            {
                result.Dispose();
                throw;
            }
            return result;
        }

        /// <summary>
        /// null = "not this format". Builds the file on reader.BaseStream and passes leaveOpen on.
        /// </summary>
        protected abstract ParsedFile? TryLoad(BinaryReader reader, bool leaveOpen);

        /// <summary>
        /// No state; `using (new XParser())` needs IDisposable.
        /// </summary>
        public void Dispose() { }
    }
}
