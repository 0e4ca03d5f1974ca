using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers
{
    public class UnknownFormatException : Exception
    {
        public UnknownFormatException(string msg) : base(msg)
        {
        }
    }

    namespace Utility
    {
        public static class Entropy
        {
            /// <summary>
            /// Computes an entropy map for a file.
            /// </summary>
            /// <param name="buf"></param>
            /// <returns>Number of bits of entropy per byte in the data</returns>
            public static IEnumerable<(long, double)> FileEntropy(Stream buf)
            {
                if (buf != null)
                {
                    // window size is normally set to the file size / 256 / 0.5 - roughly doubling the step size
                    long approxWindowSize = (long)(((float)(buf.Length / 256L)) / 0.5f);
                    // to be sure the sample is representative, we should sample at least 128 bytes every time
                    if (approxWindowSize < 128L)
                        approxWindowSize = 128L;
                    // consider a sliding window with 50% overlaps
                    long overlapSize = (long)(((float)approxWindowSize) * 0.5f);
                    long windowMid = approxWindowSize / 2L;
                    // Example for a 65536-byte stream: the window is 65536 / 256 / 0.5 = 512, the
                    // overlap is 256 and the step is 256, so the slide offset is (65536 - 512) /
                    // 256 = 254.
                    long windowSlideOffset = (buf.Length - approxWindowSize) / (approxWindowSize - overlapSize);
                    // This is the number of bytes the windows cover. In the 65536-byte example it
                    // is 512 + 254 * 256 = 65536. For a 1000-byte stream the window is clamped to
                    // 128, so it is 128 + 13 * 64 = 960, and the trailing 40 bytes are not
                    // measured.
                    long windowSize = approxWindowSize + (windowSlideOffset * (approxWindowSize - overlapSize));
                    // EntropyForRange reports the start of each window, so adding half a window
                    // places each point at the window centre.
                    foreach (var es in EntropyForRange(buf, windowSize, approxWindowSize, overlapSize).Select(x => (x.Item1 + windowMid, x.Item2)))
                        yield return es;
                }
            }

            /// <summary>
            /// Computes an entropy map for a piece of binary data. using a sliding window with 50% overlaps.
            /// </summary>
            /// <param name="data">The block of bytes to compute the entropy of</param>
            /// <param name="size"></param>
            /// <param name="windowSize">Sample window length - higher values will result in less sensative entropy measurements but less jitter</param>
            /// <param name="overlapSize">amount of overlap between 2 sliding windows in any direction</param>
            /// <returns>Array with one entropy measurement per byte in data</returns>
            public static IEnumerable<(long, double)> EntropyForRange(Stream data, long size, long windowSize, long overlapSize)
            {
                if (windowSize <= 0)
                    throw new ArgumentException("Invalid window size", nameof(windowSize));
                if (overlapSize < 0)
                    throw new ArgumentException("Invalid overlap size", nameof(overlapSize));
                // At exactly half, sizeDelta below becomes zero, and every window is built from
                // the start and end groups alone.
                if (overlapSize > windowSize / 2)
                    throw new NotSupportedException("Overlap more than half of window not supported");
                // Cache this as a double for later
                double winSizeD = (windowSize * 1.0);
                // how many new bytes can be read in/moved at a time
                long sizeDelta = windowSize - (overlapSize * 2);
                // cursor/reader position in data stream, which may be updated more than once in one loop iteration
                long pos = 0;
                long windowPos = pos;
                // Number of occurrences of each symbol in the current window
                var wStart = new int[256];
                var wMid = new int[256];
                var wEnd = new int[256];
                // Prime the windows with data, only reading data up to the smallest batch size
                for (long cnt = 0; cnt < overlapSize && pos < size;)
                {
                    int nextByte = data.ReadByte();
                    // A stream that ends before size stops the fill early; the reads in the
                    // outer loop then cap size at the stream's end, so that loop ends.
                    if (nextByte < 0)
                        break;
                    wStart[(byte)nextByte]++;
                    cnt++;
                    pos++;
                }
                while (pos < size)
                {
                    // fill any remaining window with only the remaining data needed
                    for (long cnt = 0; cnt < sizeDelta && pos < size;)
                    {
                        int nextByte = data.ReadByte();
                        if (nextByte < 0)
                        {
                            size = pos;
                            break;
                        }
                        wMid[(byte)nextByte]++;
                        cnt++;
                        pos++;
                    }
                    for (long cnt = 0; cnt < overlapSize && pos < size;)
                    {
                        int nextByte = data.ReadByte();
                        if (nextByte < 0)
                        {
                            size = pos;
                            break;
                        }
                        wEnd[(byte)nextByte]++;
                        cnt++;
                        pos++;
                    }
                    // Compute Shannon entropy for data in window
                    double entropy = 0;
                    for (int i = 0; i < wStart.Length; i++)
                    {
                        // Counts are always divided by the full window length, even when fewer
                        // bytes were read, as in a final partial window.
                        double d = (wStart[i] + wMid[i] + wEnd[i]) / winSizeD;
                        if (d != 0)
                            entropy += d * Math.Log(d, 2);
                    }
                    // A window holding a single repeated byte sums to zero here, and negating it
                    // yields negative zero.
                    entropy = -entropy;
                    yield return (windowPos, entropy);
                    // Shift windows
                    // swap wStart and wEnd pointers so wEnd begins the next window
                    (wStart, wEnd) = (wEnd, wStart);
                    // The old start counts now sit in wEnd and must be cleared, or they would be
                    // counted again in the next window.
                    Array.Fill(wMid, 0);
                    Array.Fill(wEnd, 0);
                    // The next window starts at the beginning of the bytes just moved into wStart.
                    windowPos = pos - overlapSize;
                }
            }
        }
    }

    namespace Logging
    {
        public interface ICalrivioLogger
        {
            LogLevel Level { get; }

            void Log(LogLevel logLevel, string tag, string message, Exception e);
            void Debug(string tag, string message);
            void Info(string tag, string message);
            void Warning(string tag, string message);
            void Error(string tag, string message);
            void Fatal(string tag, string message);

            void Debug(string tag, string message, Exception e);
            void Info(string tag, string message, Exception e);
            void Warning(string tag, string message, Exception e);
            void Error(string tag, string message, Exception e);
            void Fatal(string tag, string message, Exception e);
        }

        public enum LogLevel
        {
            ALL = 0,
            DEBUG = 1000,
            INFO = 2000,
            WARNING = 3000,
            ERROR = 4000,
            FATAL = 5000,
            OFF = 9999
        }

        public class CalrivioGenericLogger : ICalrivioLogger
        {
            public LogLevel Level { get; set; }

            public CalrivioGenericLogger() : this(LogLevel.INFO)
            {
            }

            public CalrivioGenericLogger(LogLevel targetLevel)
            {
                this.Level = targetLevel;
            }

            public virtual void Log(LogLevel logLevel, string tag, string message, Exception e)
            {
                // Levels are compared by their numeric values, so ALL lets every message through
                // and OFF suppresses even FATAL.
                if (logLevel < this.Level) return;
                if (e != null)
                    Console.WriteLine($"{DateTime.UtcNow}: [{logLevel}] [{tag}] {message} {e}");
                else
                    Console.WriteLine($"{DateTime.UtcNow}: [{logLevel}] [{tag}] {message}");
            }

            public void Debug(string tag, string message)
            {
                Log(LogLevel.DEBUG, tag, message, null);
            }

            public void Info(string tag, string message)
            {
                Log(LogLevel.INFO, tag, message, null);
            }

            public void Warning(string tag, string message)
            {
                Log(LogLevel.WARNING, tag, message, null);
            }

            public void Error(string tag, string message)
            {
                Log(LogLevel.ERROR, tag, message, null);
            }

            public void Fatal(string tag, string message)
            {
                Log(LogLevel.FATAL, tag, message, null);
            }

            public void Debug(string tag, string message, Exception e)
            {
                Log(LogLevel.DEBUG, tag, message, e);
            }

            public void Info(string tag, string message, Exception e)
            {
                Log(LogLevel.INFO, tag, message, e);
            }

            public void Warning(string tag, string message, Exception e)
            {
                Log(LogLevel.WARNING, tag, message, e);
            }

            public void Error(string tag, string message, Exception e)
            {
                Log(LogLevel.ERROR, tag, message, e);
            }

            public void Fatal(string tag, string message, Exception e)
            {
                Log(LogLevel.FATAL, tag, message, e);
            }
        }
    }

    namespace Context
    {
        public class ScratchPad
        {
            private byte[] CachedHeader;
            public readonly Stream Data;

            public ScratchPad(Stream s)
            {
                Data = s;
            }

            public ReadOnlySpan<byte> GetHeader(Int32 length)
            {
                // A cached header is reused for any request no longer than itself. A longer
                // request rereads from the start of the stream.
                if (CachedHeader == null || CachedHeader.Length < length)
                {
                    var tempBuffer=new byte[length];
                    // This moves the stream position, so callers reading Data must not rely on its
                    // position across this call.
                    Data.Seek(0, SeekOrigin.Begin);
                    var numRead = Data.Read(tempBuffer, 0, length);
                    // If the stream is shorter than requested, only the bytes actually read are
                    // kept. Any later request for more than that rereads the stream every time.
                    if (numRead < length)
                    {
                        CachedHeader = new byte[numRead];
                        Array.Copy(tempBuffer, 0, CachedHeader, 0, numRead);
                    }
                    else
                    {
                        CachedHeader = tempBuffer;
                    }
                }

                // The returned span can be shorter than length when the stream held fewer bytes.
                return CachedHeader.AsSpan(0, Math.Min(length, CachedHeader.Length));
            }
        }
    }

    namespace CommonModel
    {
        [DataContract]
        public class KEntropyMapPoint
        {
            /// <summary>
            /// File offset where this measurement was sampled.
            /// </summary>
            [DataMember(Name = "x", EmitDefaultValue = true)]
            public long X;

            /// <summary>
            /// Source entropy, 0 to 8 bits per byte.
            /// </summary>
            [DataMember(Name = "e", EmitDefaultValue = true)]
            public float E;

            public KEntropyMapPoint()
            {
            }

            public KEntropyMapPoint(long x, float e)
            {
                X = x;
                // This folds negative zero, from a window of one repeated byte, and any value
                // below float.Epsilon into plain zero.
                E = e < float.Epsilon ? 0 : e;
            }
        }
    }
}
