/*
 * Stateless helpers: bit reversal and single-bit set, clear and test on byte and ushort values, a
 * signed 16-bit read from a little-endian byte pair, a Windows administrator check, SHA-256
 * checksums of a file or a directory tree, and name suffixes built from a tick count.
 * TestEngineTicked ties the suffix to CommonDefinitions.TestEngineNameSplitter.
 */
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using static System.Math;
using static SolbeLor.Tools.Common.Helper.CommonExtensions;

namespace SolbeLor.BaseCommon;

public static class BaseCommonExtensions
{
    /// <summary>
    /// The loop moves the lowest bit of value into tmp sixteen times, so bit 0 ends as bit 15. For
    /// example, 0x0001 becomes 0x8000 and 0x00F0 becomes 0x0F00.
    /// </summary>
    public static ushort BitReverse(this ushort value)
    {
        ushort tmp = 0;
        for (int i = 0; i < 16; i++)
        {
            tmp <<= 1;
            if ((value & 0x0001) != 0) //else 0 remains
                tmp++;
            value >>= 1;
        }
        return tmp;
    }

    public static bool IsBitSet(this byte b, int position) => ((b & (1 << position)) != 0);
    /// <summary>
    /// Only positions 0–15 change the result. For positions 16–31 the set bit falls outside the
    /// cast to ushort, and value comes back unchanged.
    /// </summary>
    public static ushort SetBit(this ushort value, int position) => (ushort)(value | (1 << position));

    public static byte SetBit(this byte b, bool value, byte position)
    {
        uint retVal = b;
        if (value)
        {
            retVal |= (uint)(1 << position);
        }
        else
        {
            retVal &= (uint)~(1 << position);
        }
        return (byte)retVal;
    }

    /// <summary>
    /// The pair is read little-endian: the low byte at offset is added unsigned, and the high byte
    /// is sign-extended through sbyte. Bytes 0x34, 0xFF give 52 + (−1 &lt;&lt; 8) = −204, which is
    /// 0xFF34. offset + 1 must lie inside data.
    /// </summary>
    public static short GetShort(this ReadOnlySpan<byte> data, int offset)
    {
        return (short)(data[offset] + ((sbyte)data[offset + 1] << 8));
    }

    public static bool IsAdministrator()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException();
        }

        using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
        {
            WindowsPrincipal wp = new(wi);
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IAsyncDisposable AsAsyncDisposable<T>(this T source, out T disposableOut) where T : IAsyncDisposable
    {
        disposableOut = source;
        return source;
    }

    /// <summary>
    /// Check sum calculation
    /// Secure Hash Algorithm 256 (SHA256) 
    ///</summary>
    //for single file or complete directory
    public static string Sha256CheckSum(string filePath)
    {
        const int sha256HashLengthInByte = 32; //as constant ready, 256/8
        using SHA256 sha256 = SHA256.Create();

        // A directory's checksum is the SHA-256 of the concatenated 32-byte hashes of all its
        // files, subdirectories included, in the order Directory.GetFiles returns them. An empty
        // directory gives the hash of zero bytes.
        if (Directory.Exists(filePath))
        {
            // get file check sum for all files in directory
            string[] files = Directory.GetFiles(filePath, "*", SearchOption.AllDirectories);

            byte[] allHashes = new byte[sha256HashLengthInByte * files.Length];

            int x = 0;
            foreach (string file in files)
            {
                GetHash(file).CopyTo(allHashes, sha256HashLengthInByte * x++);
            }

            // BitConverter.ToString yields upper-case hex pairs joined by dashes; removing the
            // dashes leaves 64 characters.
            return BitConverter.ToString(sha256.ComputeHash(allHashes)).Replace("-", string.Empty);
        }

        if (File.Exists(filePath))
        {
            // get file check sum for file
            return BitConverter.ToString(GetHash(filePath)).Replace("-", string.Empty);
        }

        throw new FileNotFoundException(filePath);

        //local function 
        byte[] GetHash(string file)
        {
            using FileStream stream = File.OpenRead(file);
            return sha256.ComputeHash(stream);
        }
    }

    /// <summary>
    /// The default tick is DateTime.Now.Ticks, which is local time. "Run".Ticked("_", 5) gives
    /// "Run_5"; with no delimiter, the tick follows the value directly.
    /// </summary>
    public static string Ticked(this string value, string delimiter = null, long? tick = null)
    {
        tick ??= DateTime.Now.Ticks;
        delimiter ??= string.Empty;

        return $"{value}{delimiter}{tick}";
    }

    public static string TestEngineTicked(this string engineName, long? tick = null) => engineName.Ticked(CommonDefinitions.TestEngineNameSplitter, tick);

    /// <summary>
    /// This returns true only when the difference exceeds epsilon, so values within 1e-9 count as
    /// equal. A NaN operand makes the comparison false.
    /// </summary>
    public static bool AreNotEqual(this double a, double b, double epsilon = 1e-9) => (Abs(a - b) > epsilon);
}
