/*
 * Pairs a parsed nested file with its byte offset inside the containing file.
 */
using ParsersStub;

namespace MachoInspector.FileTypes
{
	public struct ChildFile {
		public readonly long Offset;
		public readonly ParsedFile File;

		public ChildFile(long offs, ParsedFile f)
		{
			Offset = offs;
			File = f;
		}
	}
}
