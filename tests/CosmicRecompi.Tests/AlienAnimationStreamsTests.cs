/*
 * Builds big-endian archives in memory, merges clip archives into a streamed animation bank with
 * AlienAnimationStreams.Merge, and reads the result back with Entries, which walks the header
 * fields that Archive writes. Each clip archive holds a clip archive under key 13 and a channel
 * archive under key 9. The tests check which keys reach the bank, how a clip's channel slots
 * become offsets to channel data appended to the clip, and that a bank of another kind is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class AlienAnimationStreamsTests
    {
        /// <summary>
        /// Writes v as four big-endian bytes, so 0x00010003 becomes 00 01 00 03.
        /// </summary>
        static void Put(byte[] b, int p, uint v)
        {
            b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v;
        }

        /// <summary>
        /// Reads the four bytes at p back as a big-endian word, the inverse of Put.
        /// </summary>
        static uint Word(byte[] b, int p)
        {
            return (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]);
        }

        /// <summary>
        /// A big-endian archive with 16-byte alignment, no hash buckets, its index at 64 and its
        /// entries' data after it.
        /// </summary>
        static byte[] Archive(uint kind, params (uint Key, byte[] Data)[] entries)
        {
            // Data starts after the 12-byte index records, rounded up to 16, and each entry takes
            // its length rounded up to 16. Two entries give (64 + 24 + 15) / 16 * 16 = 96, and a
            // 3-byte entry takes 16.
            int start = (64 + entries.Length * 12 + 15) / 16 * 16, size = entries.Sum(e => (e.Data.Length + 15) / 16 * 16);
            var archive = new byte[start + size];
            // Entries relies on three of these header words: the count at 36, the data start at 28
            // and the index position, which is 32 plus the word at 44.
            Put(archive, 0, 0x76617073); Put(archive, 4, 0x00010003); Put(archive, 8, (uint)entries.Length);
            Put(archive, 12, 0x00040000); Put(archive, 16, (uint)size); Put(archive, 20, kind); Put(archive, 28, (uint)start);
            Put(archive, 36, (uint)entries.Length); Put(archive, 40, 32); Put(archive, 44, 32); Put(archive, 48, 12);
            int offset = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                // Each index record holds the key, the length and the offset from the data start.
                Put(archive, 64 + i * 12, entries[i].Key); Put(archive, 68 + i * 12, (uint)entries[i].Data.Length); Put(archive, 72 + i * 12, (uint)offset);
                entries[i].Data.CopyTo(archive, start + offset);
                offset += (entries[i].Data.Length + 15) / 16 * 16;
            }
            return archive;
        }

        static Dictionary<uint, byte[]> Entries(byte[] archive)
        {
            var entries = new Dictionary<uint, byte[]>();
            // 32 plus the word at 44 gives 64 here, where Archive put the index.
            int index = 32 + (int)Word(archive, 44), start = (int)Word(archive, 28);
            for (int i = 0; i < Word(archive, 36); i++)
                entries.Add(Word(archive, index + i * 12), archive.Skip(start + (int)Word(archive, index + i * 12 + 8)).Take((int)Word(archive, index + i * 12 + 4)).ToArray());
            return entries;
        }

        /// <summary>
        /// A resident clip of one bone: its fixed part, with the marker at 0 and the word at 80
        /// unused, then the bone's three channel slots.
        /// </summary>
        static byte[] Clip(uint marker, params uint[] slots)
        {
            var clip = new byte[228];
            Put(clip, 0, marker); Put(clip, 72, 1); Put(clip, 76, 1); Put(clip, 80, uint.MaxValue);
            for (int i = 0; i < 3; i++) Put(clip, 216 + i * 4, slots[i]);
            return clip;
        }

        // Channel 0 keeps one byte time (3, so 480) at 15 and is 18 bytes long; channel 1 keeps the
        // float times 1 and 2 from 8.
        static readonly byte[] ByteTimes = { 16, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 3, 9, 9 };
        static readonly byte[] FloatTimes = { 0, 1, 0, 0, 0, 2, 0, 0, 0x3F, 0x80, 0, 0, 0x40, 0, 0, 0 };

        static byte[] ClipArchive(uint key, uint marker)
        {
            // The clip's slots name channel 0, no channel, and channel 1 of the archive under key
            // 9.
            return Archive(0, (13u, Archive(0, (key, Clip(marker, 0, uint.MaxValue, 1)))), (9u, Archive(0, (0u, ByteTimes), (1u, FloatTimes))));
        }

        [Fact]
        public void ClipsJoinTheBankWithTheirChannelsInlined()
        {
            byte[] own = { 1, 2, 3 };
            // Key 1 already belongs to the bank, so the second clip archive's key 1 is dropped and
            // only key 100 joins the bank.
            var merged = Entries(AlienAnimationStreams.Merge(Archive(13, (1u, own)), new[] { ClipArchive(100, 0xA), ClipArchive(1, 0xB) }));

            Assert.Equal(new uint[] { 1, 100 }, merged.Keys.OrderBy(k => k));
            Assert.Equal(own, merged[1]);
            byte[] clip = merged[100];
            // 264 is the 228-byte clip, then channel 0's 18 bytes, then 2 zero bytes to reach a
            // 4-byte boundary, then channel 1's 16 bytes.
            Assert.Equal(264, clip.Length);
            // The slots now hold offsets within the clip: 228, and 246 rounded up to 248. The
            // empty slot and the word at 80 keep uint.MaxValue.
            Assert.Equal(new uint[] { 0xA, uint.MaxValue, 228, uint.MaxValue, 248 }, new[] { 0, 80, 216, 220, 224 }.Select(p => Word(clip, p)));
            Assert.Equal(ByteTimes, clip.Skip(228).Take(18));
            Assert.Equal(new byte[2], clip.Skip(246).Take(2));
            Assert.Equal(FloatTimes, clip.Skip(248));
            // The words at 64 and 68 are expected to hold the floats 1 and 480.
            Assert.Equal(1f, BitConverter.ToSingle(BitConverter.GetBytes(Word(clip, 64)), 0));
            Assert.Equal(480f, BitConverter.ToSingle(BitConverter.GetBytes(Word(clip, 68)), 0));
        }

        [Fact]
        public void TheFirstArchiveWinsASharedKey()
        {
            // Both clip archives carry key 100, and the clip with marker 0xA, from the first
            // archive, is the one kept.
            var merged = Entries(AlienAnimationStreams.Merge(Archive(13), new[] { ClipArchive(100, 0xA), ClipArchive(100, 0xB) }));
            Assert.Equal(0xAu, Word(merged[100], 0));
        }

        [Fact]
        public void OnlyAStreamedBankIsMerged()
        {
            // Kind 9 in the header word at 20 is refused, while the passing tests give the bank
            // kind 13.
            var error = Assert.Throws<InvalidDataException>(() => AlienAnimationStreams.Merge(Archive(9), new[] { ClipArchive(100, 0xA) }));
            Assert.Equal("Expected a streamed animation bank.", error.Message);
        }
    }
}
