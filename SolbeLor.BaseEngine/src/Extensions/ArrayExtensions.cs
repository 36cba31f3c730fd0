using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace SolbeLor.BaseEngine.Extensions
{
    internal static class ArrayExtensions
    {
        #region Methods
        #region Internal
        /// <summary>
        /// Splits a large byte array in smaller batchBlocks
        /// </summary>
        /// <param name="byteArray">byte array to be split</param>
        /// <param name="dataBlockSize"></param>
        /// <returns></returns>
        internal static IEnumerable<byte[]> ToBatchBlock(this byte[] byteArray, int dataBlockSize)
        {
            //ensure packages : we got bytearray which we split in bigger data blocks
            if (byteArray == null || byteArray.Length == 0)
            {
                // Null or empty input yields no blocks instead of throwing. The method is lazy, so
                // the size check only runs when enumeration starts.
                yield break;
            }

            // Integer division already truncates. For example, a 96-byte array with a block size
            // of 32 gives 3 blocks, while 100 bytes fails the check below. A block size of zero
            // throws on the division.
            var blockCount = Convert.ToUInt32(Math.Floor((double)(byteArray.Length / dataBlockSize)));
            if(blockCount * dataBlockSize != byteArray.Length)
            {
                throw new ArgumentException(Exceptions.InvalidDataBlockSize);
            }

            for (var i = 0; i < blockCount; i++)
            {
                // Each block is a fresh copy, so callers may keep or change blocks without
                // affecting the source array.
                var dataBlock = new byte[dataBlockSize];
                Array.Copy(byteArray, i * dataBlockSize, dataBlock, 0, dataBlockSize);
                yield return dataBlock;
            }
        }
        #endregion
        #endregion
    }
}
