/*
 * Builds scripts as big-endian word lists, runs them through AllAliensPatch and parses the result
 * with Records to compare each record's id, argument count and code. The voice resolver test
 * checks three things: the original record is renamed in place, a wrapper under the old id is
 * appended, and a second wrap is refused. The mission tests check that a presence hook goes in
 * front of a level's entry code, and that a missing entry, or one with an unexpected argument
 * count, is refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class AllAliensPatchTests
    {
        const uint VoiceResolverId = 3904911725;
        const uint OriginalVoiceResolver = 2786753577; // CRC-32 of "cosmicoriginalultimatevoiceresolver"
        const uint ChinEntry = 2193167492;
        const uint ChinPresence = 4162699092; // CRC-32 of "cosmicpresence_l_chin"

        static IEnumerable<byte> Word(uint v)
        {
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>
        /// A script: its signature, the record count, then each record's id, argument count, code
        /// length in words and code, all big-endian.
        /// </summary>
        static byte[] Script(params (uint Id, uint Args, uint[] Code)[] records)
        {
            var bytes = Word(0x1BADBABE).Concat(Word((uint)records.Length)).ToList();
            foreach (var r in records)
                bytes.AddRange(Word(r.Id).Concat(Word(r.Args)).Concat(Word((uint)r.Code.Length)).Concat(r.Code.SelectMany(Word)));
            return bytes.ToArray();
        }

        static List<(uint Id, uint Args, uint[] Code)> Records(byte[] script)
        {
            // Splits the script into words. Records start at word 2, past the signature and the
            // record count, and each one spans 3 header words plus its code length.
            var words = Enumerable.Range(0, script.Length / 4).Select(i => (uint)((script[i * 4] << 24) | (script[i * 4 + 1] << 16) | (script[i * 4 + 2] << 8) | script[i * 4 + 3])).ToArray();
            var records = new List<(uint, uint, uint[])>();
            for (int p = 2; p < words.Length; p += 3 + (int)words[p + 2])
                records.Add((words[p], words[p + 1], words.Skip(p + 3).Take((int)words[p + 2]).ToArray()));
            return records;
        }

        [Fact]
        public void VoiceResolverWrapsTheOriginalOnce()
        {
            uint[] original = { 0x0322, 0x21 };
            uint[] other = { 0x0101, 0x21 };
            // The record to be wrapped comes first, followed by an unrelated record that must pass
            // through unchanged.
            byte[] wrapped = AllAliensPatch.VoiceResolver(Script((VoiceResolverId, 2, original), (7, 0, other)));

            var records = Records(wrapped);
            Assert.Equal(3, records.Count);
            Assert.Equal((OriginalVoiceResolver, 2u), (records[0].Id, records[0].Args));
            Assert.Equal(original, records[0].Code);
            Assert.Equal((7u, 0u), (records[1].Id, records[1].Args));
            Assert.Equal(other, records[1].Code);
            Assert.Equal((VoiceResolverId, 2u), (records[2].Id, records[2].Args));
            // The wrapper is appended last under the original id and argument count. Its code
            // carries the renamed id and ends with the original's own two words.
            Assert.Equal(new uint[] { 0x0207, OriginalVoiceResolver, 0x02000220, 3, 0x0322, 0x21 }, records[2].Code);
            // Running the patch again on its own output throws instead of wrapping twice.
            Assert.Equal("Voice resolver already wrapped.", Assert.Throws<InvalidDataException>(() => AllAliensPatch.VoiceResolver(wrapped)).Message);
        }

        [Fact]
        public void PresenceHookLeadsTheMissionEntry()
        {
            // The entry jumps from word 0 to word 2.
            byte[] mission = Script((5, 0, new uint[] { 0x21 }), (ChinEntry, 1, new uint[] { 0x021D, 0x0101, 0x21 }));
            var records = Records(AllAliensPatch.PresenceMission(mission, "l_chin"));
            Assert.Equal(new uint[] { 0x21 }, records[0].Code);
            // Four words go in front of the entry code, and its first word changes from 0x021D to
            // 0x061D: the jump target 2 becomes 6 now that four words stand before it.
            Assert.Equal(new uint[] { 0x1B07, ChinPresence, 0x281B20, 3, 0x061D, 0x0101, 0x21 }, records[1].Code);
        }

        [Fact]
        public void AMissingOrUnexpectedMissionEntryIsRefused()
        {
            byte[] missing = Script((5, 1, new uint[] { 0x21 }));
            // The entry id is present here, but with two arguments where the patch accepts one.
            byte[] twoArguments = Script((ChinEntry, 2, new uint[] { 0x21 }));
            Assert.Equal("Mission entry missing.", Assert.Throws<InvalidDataException>(() => AllAliensPatch.PresenceMission(missing, "l_chin")).Message);
            Assert.Equal("Unexpected mission entry arguments.", Assert.Throws<InvalidDataException>(() => AllAliensPatch.PresenceMission(twoArguments, "l_chin")).Message);
        }
    }
}
