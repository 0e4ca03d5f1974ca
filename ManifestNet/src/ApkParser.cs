using System.IO;
using System;
using ManifestNet.Resources;
using ParsersStub;
using System.Runtime.InteropServices;

namespace ManifestNet
{
	public class ApkParser : FormatParser
	{
		private bool UnpackRes;
		private ResourceXml ExternalRes;

		public ApkInfo LoadFromStream(Stream data, ResourceXml extRes, bool leaveOpen)
		{
			ExternalRes = extRes;
			UnpackRes = false;
			try
			{
				return base.LoadFromStream(data, leaveOpen) as ApkInfo;
			}
			finally
			{
				ExternalRes = null;
			}
		}

		public ApkInfo LoadFromStream(Stream data, bool unpackRes, bool leaveOpen)
		{
			ExternalRes = null;
			UnpackRes = unpackRes;
			try
			{
				return base.LoadFromStream(data, leaveOpen) as ApkInfo;
			}
			finally
			{
				UnpackRes = false;
			}
		}

		[Obsolete("Use version with external resources argument")]
		protected virtual ApkInfo CreateApkInfo(Stream s, bool unpackRes, bool isXml, bool leaveOpen)
		{
			return CreateApkInfo(s, null, unpackRes, isXml, leaveOpen);
		}

		protected virtual ApkInfo CreateApkInfo(Stream s, ResourceXml externalRes, bool unpackRes, bool isXml, bool leaveOpen)
		{
			return new ApkInfo(s, externalRes, unpackRes, isXml, leaveOpen);
		}

		protected override ApkInfo TryLoad(BinaryReader reader, bool leaveOpen)
		{
#if NET35
			byte[] strBuf = new byte[Marshal.SizeOf(typeof(ManifestConstants.ResChunk_header))];
			if (reader.BaseStream.Seek(0, SeekOrigin.Begin) != 0) throw new IOException();
			if (reader.Read(strBuf, 0, strBuf.Length) != strBuf.Length)
				return null;
			if (reader.BaseStream.Seek(0, SeekOrigin.Begin) != 0) throw new IOException();
			bool isXml = false;
			if (strBuf[0] != 80 || strBuf[1] != 75)
			{
				var hdr = BinaryReaderExt.UnmarshallFast<ManifestConstants.ResChunk_header>(strBuf);
				if (hdr.type == (ushort)ManifestConstants.ResType.RES_TABLE_TYPE || hdr.headerSize >= 12)
					return null;
				isXml = (hdr.headerSize >= 8 && hdr.size <= reader.BaseStream.Length && hdr.size >= 8);
				if (!isXml) return null;
			}
#else
			Span<byte> strBuf = stackalloc byte[Marshal.SizeOf<ManifestConstants.ResChunk_header>()];
			if (reader.BaseStream.Seek(0, SeekOrigin.Begin) != 0) throw new IOException();
			if (reader.Read(strBuf) != strBuf.Length)
				return null;
			if (reader.BaseStream.Seek(0, SeekOrigin.Begin) != 0) throw new IOException();
			bool isXml = false;
			if (strBuf[0] != 80 || strBuf[1] != 75)
			{
				var hdr = strBuf.UnmarshallFast<ManifestConstants.ResChunk_header>();
				if (hdr.type == (ushort)ManifestConstants.ResType.RES_TABLE_TYPE || hdr.headerSize >= 12)
					return null;
				isXml = (hdr.headerSize >= 8 && hdr.size <= reader.BaseStream.Length && hdr.size >= 8);
				if (!isXml) return null;
			}
#endif
			return CreateApkInfo(reader.BaseStream, ExternalRes, UnpackRes, isXml, leaveOpen);
		}
	}
}
