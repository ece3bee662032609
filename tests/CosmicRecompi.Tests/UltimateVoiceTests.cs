/*
 * Tests that the Ultimate voice patch merges five donor FSB4 banks into a target bank, padding the
 * target so the five callouts land at slots 216 to 220. They also test that the link step rewrites
 * the matching sound descriptor ids to those slots. Bank builds synthetic banks, Name reads a
 * slot's name back, and Sounds builds descriptor XML. Both steps must refuse input where a callout
 * is missing or appears twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class UltimateVoiceTests
    {
        /// <summary>
        /// Array order sets each callout's slot: index i ends up at slot 216 + i.
        /// </summary>
        static readonly string[] Callouts = { "ult_bigchill_name_callout_01", "ult_echoecho_name_callout_01", "ult_humongousaur_name_callout_01", "ult_swampfire_name_callout_01", "ult_spidermonkey_name_callout_01" };
        // A sample header holds 30 bytes of its name.
        static readonly string[] Samples = Callouts.Select(n => n.Length > 30 ? n.Substring(0, 30) : n).ToArray();

        /// <summary>
        /// An FSB4 bank: 80-byte sample headers, the header area padded to 32 bytes, and 2048
        /// bytes of data for each sample, filled with its index.
        /// </summary>
        static byte[] Bank(params string[] names)
        {
            // Rounds 48 + n*80 up to a multiple of 32, then drops the 48-byte file header; three
            // names give 288, already aligned, so 240, while six give 528, rounded to 544, so 496.
            int header = ((48 + names.Length * 80 + 31) / 32) * 32 - 48;
            var bank = new byte[48 + header + names.Length * 2048];
            Encoding.ASCII.GetBytes("FSB4").CopyTo(bank, 0);
            BitConverter.GetBytes(names.Length).CopyTo(bank, 4);
            BitConverter.GetBytes(header).CopyTo(bank, 8);
            BitConverter.GetBytes(names.Length * 2048).CopyTo(bank, 12);
            BitConverter.GetBytes(262144).CopyTo(bank, 16);
            BitConverter.GetBytes(64).CopyTo(bank, 20);
            for (int i = 0; i < names.Length; i++)
            {
                // Each sample header starts with its own size, holds the name from byte 2 and the
                // data length at byte 36.
                BitConverter.GetBytes((ushort)80).CopyTo(bank, 48 + i * 80);
                Encoding.ASCII.GetBytes(names[i]).CopyTo(bank, 48 + i * 80 + 2);
                BitConverter.GetBytes(2048).CopyTo(bank, 48 + i * 80 + 36);
                // Filling with index + 1 lets a test see which source sample's data was copied.
                for (int j = 0; j < 2048; j++) bank[48 + header + i * 2048 + j] = (byte)(i + 1);
            }
            return bank;
        }

        static string Name(byte[] bank, int index)
        {
            // The name field is read whole and its NUL padding trimmed.
            return Encoding.ASCII.GetString(bank, 48 + index * 80 + 2, 30).TrimEnd('\0');
        }

        [Fact]
        public void ShortBanksGetPaddingThenTheCalloutsAtFixedSlots()
        {
            byte[] donor = Bank(new[] { "other" }.Concat(Samples).ToArray());
            // The same donor stands in for all five callouts.
            byte[] merged = UltimateVoicePatch.Merge(Bank("a", "b", "c"), Enumerable.Repeat(donor, 5).ToArray());
            // 221 counts the three original samples, padding slots 3 to 215 and the five callouts.
            Assert.Equal(221, BitConverter.ToInt32(merged, 4));
            Assert.Equal(new[] { "a", "b", "c", "cosmic_voice_padding_3" }, Enumerable.Range(0, 4).Select(i => Name(merged, i)));
            Assert.Equal("cosmic_voice_padding_215", Name(merged, 215));
            Assert.Equal(Samples, Enumerable.Range(216, 5).Select(i => Name(merged, i)));
            int data = 48 + BitConverter.ToInt32(merged, 8);
            // Slot 220 takes the fifth callout, the donor's sixth sample after "other", so its
            // data is all 6s.
            Assert.Equal(6, merged[data + 220 * 2048]);
            // Merging an already merged bank must leave it byte for byte unchanged.
            Assert.Equal(merged, UltimateVoicePatch.Merge(merged, Enumerable.Repeat(donor, 5).ToArray()));
        }

        [Fact]
        public void ADonorWithoutItsCalloutOrWithTwoIsRefused()
        {
            byte[] missing = Bank(Samples.Skip(1).ToArray());
            // The extra _02 name gives this donor two Big Chill callouts.
            byte[] twice = Bank(new[] { "ult_bigchill_name_callout_02" }.Concat(Samples).ToArray());
            Assert.Equal("Missing Ultimate callout.", Assert.Throws<InvalidDataException>(() => UltimateVoicePatch.Merge(Bank("a"), Enumerable.Repeat(missing, 5).ToArray())).Message);
            Assert.Equal("Ambiguous Ultimate callout.", Assert.Throws<InvalidDataException>(() => UltimateVoicePatch.Merge(Bank("a"), Enumerable.Repeat(twice, 5).ToArray())).Message);
        }

        static string Sounds(params string[] callouts)
        {
            // Every sound starts with id 7, so any change shows which ids were rewritten.
            return "<sounds>\n" + string.Concat(callouts.Select(n => "<sound name=\"" + n + "\" id=\"7\" bank=\"voice\"/>\n")) +
                "<sound name=\"other\" id=\"7\" bank=\"voice\"/>\n</sounds>\n";
        }

        [Fact]
        public void CalloutDescriptorsLinkToTheFixedSlots()
        {
            string linked = Encoding.UTF8.GetString(UltimateVoiceLinks.Sounds(Encoding.UTF8.GetBytes(Sounds(Callouts))));
            string expected = Sounds(Callouts);
            for (int i = 0; i < Callouts.Length; i++)
                expected = expected.Replace(Callouts[i] + "\" id=\"7\"", Callouts[i] + "\" id=\"" + (216 + i) + "\"");
            Assert.Equal(expected, linked);
        }

        [Fact]
        public void AMissingOrDoubledDescriptorIsRefused()
        {
            Assert.Throws<InvalidDataException>(() => UltimateVoiceLinks.Sounds(Encoding.UTF8.GetBytes(Sounds(Callouts.Skip(1).ToArray()))));
            // Here the first callout's descriptor appears twice.
            Assert.Throws<InvalidDataException>(() => UltimateVoiceLinks.Sounds(Encoding.UTF8.GetBytes(Sounds(Callouts.Concat(Callouts.Take(1)).ToArray()))));
        }
    }
}
