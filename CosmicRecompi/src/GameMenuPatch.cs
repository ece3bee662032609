/*
 * Patches a game's compiled frontend menu script and its English text table so the menus gain new
 * rows and functions: quit to launcher, a data-wipe prompt, video and graphics sub-menus and a
 * gameplay extras page. It also installs the results into a game folder. Both formats are
 * sequences of big-endian 32-bit words. A script is the 0x1badbabe word and a function count,
 * followed by records of name CRC, argument count, word count and body; a text table is the same
 * header word followed by entries of key CRC, byte length and zero-terminated ASCII text. Frontend
 * chains LegacyFrontend, NativeMenuFrontend, AllAliensPatch and HeroTimeFrontend, each re-reading
 * the previous stage's records and re-emitting them with bodies replaced or records appended;
 * English does the same for text. Ensure rebuilds the expected files from the .cosmic-original
 * backups, refuses folders whose current files match no known build, and swaps the new files in
 * through temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CosmicRecompi
{
    /// <summary>
    /// Every member is static and the only shared data is VideoChoices and the two hash constants,
    /// so the builders can be called in any order. Within this class, only InstallTranslation,
    /// Ensure and the two Ensure* helpers it calls touch the disk.
    /// </summary>
    internal static class GameMenuPatch
    {
        /// <summary>
        /// SHA-256, as lowercase hex in the form Hash returns, that the unmodified frontend.ds must
        /// have. LegacyFrontend rejects any other input, and Ensure also accepts a current file
        /// with exactly this hash as untouched.
        /// </summary>
        private const string FrontendHash =
            "dfe41cb728d90d93fb685a5d19e1664bb08bbebc9056ef23e25e997a00eafabb";
        /// <summary>
        /// SHA-256 of the unmodified English table, xbx_us.txt. LegacyEnglish requires it, and
        /// Ensure treats a current English file with this hash as untouched.
        /// </summary>
        private const string EnglishHash =
            "fd1571d2b528a1710a73f5af4b0a8e916b6e0623db1916f615975bdc10e08365";

        /// <summary>
        /// Reads one big-endian word. The range check turns a record or token running past the
        /// buffer into InvalidDataException rather than IndexOutOfRangeException; offset == Length
        /// - 4 is the last legal start.
        /// </summary>
        static uint Read(byte[] bytes, int offset)
        {
            if (offset < 0 || offset > bytes.Length - 4) throw new InvalidDataException("Truncated game script.");
            return ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) |
                ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        /// <summary>
        /// Stores a value big-endian, the inverse of Read, so 0x0c0000 becomes the bytes 00 0C 00
        /// 00. It has no range check of its own; every caller passes either an offset just
        /// validated by Read or one inside a fixed-size buffer.
        /// </summary>
        static void Write(byte[] bytes, int offset, uint value)
        {
            bytes[offset] = (byte)(value >> 24);
            bytes[offset + 1] = (byte)(value >> 16);
            bytes[offset + 2] = (byte)(value >> 8);
            bytes[offset + 3] = (byte)value;
        }

        /// <summary>
        /// Emits a single word in the same byte order; each individual word written to a
        /// MemoryStream in this class goes through here.
        /// </summary>
        static void Append(Stream stream, uint value)
        {
            byte[] word = new byte[4];
            Write(word, 0, value);
            stream.Write(word, 0, 4);
        }

        /// <summary>
        /// Lowercase hex SHA-256 with the dashes that BitConverter inserts removed, so results
        /// compare directly against each other and against the hash constants.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "")
                    .ToLowerInvariant();
        }

        /// <summary>
        /// Standard reflected CRC-32 (polynomial 0xEDB88320, initial value and final XOR
        /// 0xFFFFFFFF) over the ASCII bytes of the lowercased name. Scripts and text tables refer
        /// to functions and keys by this value, so Crc("QuitGame") equals Crc("quitgame").
        /// Encoding.ASCII turns non-ASCII characters into '?' before hashing.
        /// </summary>
        static uint Crc(string text)
        {
            uint value = 0xffffffff;
            foreach (byte b in Encoding.ASCII.GetBytes(text.ToLowerInvariant()))
            {
                value ^= b;
                // Processes one bit per pass, least significant first, without a lookup table.
                for (int bit = 0; bit < 8; bit++)
                    value = (value >> 1) ^ ((value & 1) != 0 ? 0xedb88320 : 0);
            }
            return value ^ 0xffffffff;
        }

        /// <summary>
        /// Splits a function body into tokens and returns each token's byte offset in order. Each
        /// known opcode has a fixed size of one or two words, except 0x04, which carries an inline
        /// zero-terminated string padded to a word boundary. An unknown opcode, or a token that
        /// runs past the end, throws, so a returned list shows that the whole body parsed. An empty
        /// body yields an empty list.
        /// </summary>
        static List<int> Tokens(byte[] code)
        {
            var result = new List<int>();
            int offset = 0;
            while (offset < code.Length)
            {
                result.Add(offset);
                // Read is big-endian, so the mask selects the fourth byte of the token's first
                // word as its opcode.
                int opcode = (int)Read(code, offset) & 0xff;
                int size = 4;
                switch (opcode)
                {
                    // Two-word tokens. The second word is an operand, which is why the patch
                    // methods compare and rewrite the word at token + 4.
                    case 0x03:
                    case 0x05:
                    case 0x07:
                    case 0x08:
                    case 0x17:
                    case 0x19:
                    case 0x20: size = 8; break;
                    // String token: the opcode word, the text, its zero byte, then padding up to
                    // the next multiple of four.
                    case 0x04:
                    {
                        // The search starts just after the opcode word and is not bounded by any
                        // token size; the first zero byte found ends the string.
                        int end = Array.IndexOf(code, (byte)0, offset + 4);
                        if (end < 0) throw new InvalidDataException("Unterminated script string.");
                        // The size runs from the opcode word through the terminator, rounded up to
                        // a multiple of 4. For a token at 100 whose zero is at 109: (109 + 1 - 100
                        // + 3) & ~3 = 13 & ~3 = 12 bytes. A zero at 112 gives 16 bytes.
                        size = ((end + 1 - offset) + 3) & ~3;
                        break;
                    }
                    // One-word tokens keep the default size of 4.
                    case 0x01:
                    case 0x02:
                    case 0x0f:
                    case 0x10:
                    case 0x11:
                    case 0x13:
                    case 0x14:
                    case 0x15:
                    case 0x1f:
                    case 0x21: break;
                    // Any opcode outside these lists makes the body unparseable, so callers stop
                    // at a layout they do not know.
                    default: throw new InvalidDataException("Unsupported menu token.");
                }
                offset += size;
                // A two-word or padded string token that reaches past the end means the body is
                // truncated.
                if (offset > code.Length) throw new InvalidDataException("Invalid menu token size.");
            }
            return result;
        }

        /// <summary>
        /// Adds one menu row. It copies the 48 bytes that build the last existing Menu_AddOption
        /// row, retargets the copy's label and callback CRCs, and splices it in directly after that
        /// row. expectedCount must equal the number of Menu_AddOption calls found, or the body is
        /// not the known layout and the method throws. Branch targets past the insertion point move
        /// by 48 bytes, and the result is re-tokenized to prove every branch still lands on a token
        /// start. code is left unmodified; the returned array is 48 bytes longer.
        /// </summary>
        static byte[] InsertRow(byte[] code, string label, string callback, int expectedCount)
        {
            var tokens = Tokens(code);
            var addOptions = new List<int>();
            // A call is an opcode-7 token whose operand is the Menu_AddOption CRC. Offsets arrive
            // in token order, so the last match is the bottom row.
            foreach (int offset in tokens)
                if ((Read(code, offset) & 0xff) == 7 &&
                    Read(code, offset + 4) == Crc("Menu_AddOption"))
                    addOptions.Add(offset);
            if (addOptions.Count != expectedCount) throw new InvalidDataException("Unexpected original menu structure.");
            // The row starts 32 bytes before its Menu_AddOption token and ends 16 bytes after that
            // token's start, covering the 8-byte token and the next 8 bytes. For a last call at
            // 600, anchor is 568 and insertion is 616.
            int anchor = addOptions[addOptions.Count - 1] - 32;
            int insertion = anchor + 48;
            byte[] row = new byte[48];
            Buffer.BlockCopy(code, anchor, row, 0, 48);
            // Offsets 0x0c and 0x18 of the copied row hold the label key and callback CRCs; every
            // other byte stays as copied.
            Write(row, 0x0c, Crc(label));
            Write(row, 0x18, Crc(callback));

            // Branches are adjusted in a copy that still has the original layout, so the offsets
            // from tokens still address them.
            byte[] shifted = (byte[])code.Clone();
            foreach (int offset in tokens)
            {
                uint token = Read(code, offset);
                // For opcode 0x1f, the upper 16 bits are a target word index (the validation below
                // multiplies it by 4). Targets strictly after insertion / 4 gain 0x0c0000, which
                // is 12 words or 48 bytes. A target exactly at the insertion point stays put and
                // so reaches the new row. With insertion at byte 616 (word 154), a target of 160
                // becomes 172 while 154 is unchanged.
                if ((token & 0xff) == 0x1f && ((long)(token >> 16) > insertion / 4L))
                    Write(shifted, offset, token + 0x0c0000);
            }
            // The splice takes the bytes before insertion, then the new row, then the remainder,
            // all from the branch-adjusted copy.
            byte[] output = new byte[code.Length + 48];
            Buffer.BlockCopy(shifted, 0, output, 0, insertion);
            Buffer.BlockCopy(row, 0, output, insertion, 48);
            Buffer.BlockCopy(shifted, insertion, output, insertion + 48, code.Length - insertion);
            // Legal targets are the token starts of the new body plus its end offset. A branch
            // that lands elsewhere, such as inside a two-word token or a string, throws.
            var unitStarts = new HashSet<int>(Tokens(output));
            unitStarts.Add(output.Length);
            foreach (int offset in Tokens(output))
            {
                uint token = Read(output, offset);
                if ((token & 0xff) == 0x1f && !unitStarts.Contains((int)(token >> 16) * 4))
                    throw new InvalidDataException("Invalid relocated menu branch.");
            }
            return output;
        }

        /// <summary>
        /// Appends a complete one-argument function record named name. Its body calls native
        /// through the fixed overlay sequence and ends with the 0x21 word. For
        /// cosmic_video_options, a second sequence naming CosmicRestoreOptions and pushfunction
        /// follows that call.
        /// </summary>
        static void Wrapper(Stream stream, string name, string native)
        {
            // The record header is the name CRC, the argument count, and then the body length in
            // words.
            Append(stream, Crc(name));
            Append(stream, 1);
            // Must match the word count appended below. That is 8 + 10 + 1 = 19 for video and 8 + 1
            // = 9 otherwise, so adding a word to either list requires changing this count.
            Append(stream, native == "cosmic_video_options" ? 19U : 9U);
            foreach (uint word in new uint[] {
                0x0507, Crc("overlay"), 0x0207, Crc("overlay"), 0x0217, Crc(native), 0x01050020U, 1
            })
                Append(stream, word);
            // Uses the same ordinal comparison as the count above, so the declared length and the
            // words emitted always agree for a given native.
            if (native == "cosmic_video_options")
            {
                foreach (uint word in new uint[] {
                    0x0507, Crc("overlay"), 0x0607, Crc("CosmicRestoreOptions"),
                    0x0207, Crc("overlay"), 0x0217, Crc("pushfunction"), 0x02050020U, 1
                })
                    Append(stream, word);
            }
            Append(stream, 0x21);
        }

        /// <summary>
        /// Builds the first-stage script from the unmodified frontend. The 103 original functions
        /// are copied in order, with one row added to the pause menu and one to the options menu.
        /// Six new records follow (CosmicWipeProgress, CosmicWipeConfirmed, CosmicQuitToLauncher,
        /// CosmicExitToLauncher, CosmicVideoOptions and CosmicRestoreOptions), giving a count of
        /// 109. The input must match FrontendHash, so each search below expects an exact number of
        /// hits and throws on any other count. previousQuitBinding selects which operand in the
        /// QuitGame copy is rebound.
        /// </summary>
        private static byte[] LegacyFrontend(byte[] original, bool previousQuitBinding = false)
        {
            if (Hash(original) != FrontendHash)
                throw new InvalidDataException("Unsupported original frontend script.");
            // Requires the header word and exactly 103 declared functions, the number the loop
            // below walks.
            if (Read(original, 0) != 0x1badbabe || Read(original, 4) != 103)
                throw new InvalidDataException("Unsupported frontend header.");

            using (MemoryStream output = new MemoryStream())
            {
                Append(output, 0x1badbabe);
                // Six records are appended after the loop, so this count has to change whenever
                // records are added or removed there.
                Append(output, 103 + 6);
                int offset = 8;
                int patched = 0;
                byte[] quitCode = null;
                uint quitArguments = 0;
                // Each record is the name CRC, the argument count, the body length in words, and
                // then the body. checked() makes a length above int.MaxValue throw
                // OverflowException instead of becoming negative.
                for (int fn = 0; fn < 103; fn++)
                {
                    uint name = Read(original, offset);
                    uint arguments = Read(original, offset + 4);
                    int length = checked((int)Read(original, offset + 8)) * 4;
                    byte[] code = new byte[length];
                    Buffer.BlockCopy(original, offset + 12, code, 0, length);
                    // QuitGame itself is written out unchanged; its cloned body is the source for
                    // both the reset prompt and the launcher confirmation.
                    if (name == Crc("QuitGame"))
                    {
                        quitCode = (byte[])code.Clone();
                        quitArguments = arguments;
                    }
                    if (name == Crc("pausemenu_enter"))
                    {
                        // Exactly one opcode-3 token with operand 0x3f066666 must exist, and it is
                        // rewritten to 0x3f166666 before the row is added. Zero hits or several
                        // hits mean an unknown layout.
                        int anchors = 0;
                        foreach (int token in Tokens(code))
                            if ((Read(code, token) & 0xff) == 0x03 &&
                                Read(code, token + 4) == 0x3f066666)
                            {
                                Write(code, token + 4, 0x3f166666);
                                anchors++;
                            }
                        if (anchors != 1)
                            throw new InvalidDataException("Unexpected pause list anchor.");
                        // The pause menu must contain five Menu_AddOption calls; the copy of the
                        // last one becomes the new row.
                        code = InsertRow(code, "cosmic_quit_to_launcher_label",
                            "CosmicQuitToLauncher", 5);
                        patched++;
                    }
                    // This function is matched only by its name CRC and must contain three
                    // Menu_AddOption calls. Its new row calls CosmicVideoOptions, whose body
                    // NativeMenuFrontend later replaces.
                    if (name == 0xb4db5294)
                    {
                        code = InsertRow(code, "cosmic_video_label", "CosmicVideoOptions", 3);
                        patched++;
                    }
                    Append(output, name);
                    Append(output, arguments);
                    // The word count is re-derived from code because the inserted rows make two
                    // bodies 48 bytes longer, while offset still advances by the original length.
                    Append(output, (uint)(code.Length / 4));
                    output.Write(code, 0, code.Length);
                    offset += 12 + length;
                }
                // The walk must end exactly at the end of the file, and both rows must have been
                // inserted once.
                if (offset != original.Length || patched != 2)
                    throw new InvalidDataException("Invalid original menu boundaries.");
                if (quitCode == null) throw new InvalidDataException("Original confirmation missing.");

                // The prompt works on its own clone, so the rebinding of quitCode further down
                // does not alter it.
                byte[] prompt = (byte[])quitCode.Clone();
                int buttons = 0;
                int question = 0;
                // Exactly one opcode-7 operand 0xd4abb75d becomes the CosmicWipeConfirmed CRC, and
                // exactly one opcode-5 operand 0x78ea141f becomes the cosmic_wipe_question key
                // CRC. Any other count throws.
                foreach (int token in Tokens(prompt))
                {
                    if ((Read(prompt, token) & 0xff) == 0x07 &&
                        Read(prompt, token + 4) == 0xd4abb75d)
                    {
                        Write(prompt, token + 4, Crc("CosmicWipeConfirmed"));
                        buttons++;
                    }
                    if ((Read(prompt, token) & 0xff) == 0x05 &&
                        Read(prompt, token + 4) == 0x78ea141f)
                    {
                        Write(prompt, token + 4, Crc("cosmic_wipe_question"));
                        question++;
                    }
                }
                if (buttons != 1 || question != 1)
                    throw new InvalidDataException("Unsupported reset confirmation.");
                using (MemoryStream code = new MemoryStream()) {
                    // CosmicWipeProgress is the fixed overlay call to cosmic_wipe_prompt followed
                    // by the whole rewritten prompt body. It keeps QuitGame's argument count.
                    foreach (uint word in new uint[] { 0x0507, Crc("overlay"),
                        0x0207, Crc("overlay"), 0x0217, Crc("cosmic_wipe_prompt"),
                        0x01050020U, 1 })
                        Append(code, word);
                    code.Write(prompt, 0, prompt.Length);
                    Function(output, "CosmicWipeProgress", quitArguments, code.ToArray());
                }
                Wrapper(output, "CosmicWipeConfirmed", "cosmic_wipe_progress");

                int selections = 0;
                // With previousQuitBinding, the rebound operand is 0xd4abb75d, the same word the
                // prompt rewrote in its own copy; otherwise it is 0xe66c2a6e. Either one must
                // occur exactly once in quitCode.
                uint quitCrc = previousQuitBinding ? 0xd4abb75d : 0xe66c2a6e;
                foreach (int token in Tokens(quitCode))
                    if ((Read(quitCode, token) & 0xff) == 0x07 &&
                        Read(quitCode, token + 4) == quitCrc)
                    {
                        Write(quitCode, token + 4, Crc("CosmicExitToLauncher"));
                        selections++;
                    }
                if (selections != 1) throw new InvalidDataException("Unexpected confirmation layout.");
                // Written with Append rather than Function, but the record layout is identical:
                // name, arguments, word count, body.
                Append(output, Crc("CosmicQuitToLauncher"));
                Append(output, quitArguments);
                Append(output, (uint)(quitCode.Length / 4));
                output.Write(quitCode, 0, quitCode.Length);
                Wrapper(output, "CosmicExitToLauncher", "cosmic_quit_to_launcher");
                Wrapper(output, "CosmicVideoOptions", "cosmic_video_options");

                // The 23-word body of the one-argument CosmicRestoreOptions: the overlay call to
                // popfunction, then a sequence ending in a MenuStack_ShowCurrentMenu call and
                // 0x21.
                uint[] restore = new uint[] {
                    0x0507, Crc("overlay"), 0x0207, Crc("overlay"), 0x0217,
                    Crc("popfunction"), 0x01050020U, 1,
                    0x0207, 0x8610f32e, 0x0502, 0x00050219U,
                    0x84fe6ee3, 0x0503, 0, 0x00050219U,
                    0xa393d2fb, 0x00010502U, 0x0207, Crc("MenuStack_ShowCurrentMenu"),
                    0x01050220U, 1, 0x21
                };
                Append(output, Crc("CosmicRestoreOptions"));
                Append(output, 1);
                // The length comes from the array itself, so words can be added without keeping a
                // separate count.
                Append(output, (uint)restore.Length);
                foreach (uint token in restore) Append(output, token);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Appends a function record from a prepared body. code.Length must be a multiple of 4: the
        /// word count is Length / 4, but every byte is written, so a remainder would push all later
        /// records out of step.
        /// </summary>
        private static void Function(Stream output, string name, uint arguments, byte[] code)
        {
            Append(output, Crc(name));
            Append(output, arguments);
            Append(output, (uint)(code.Length / 4));
            output.Write(code, 0, code.Length);
        }

        /// <summary>
        /// Builds a menu body from the first 148 bytes (37 words) of an existing menu function. The
        /// title CRC is written at byte 48, and each opcode-7 or opcode-8 operand equal to
        /// 0x8610f32e becomes the CRC of menu. Each non-null row then appends a 12-word
        /// Menu_AddOption sequence, using row[0] as the label key and row[2] as the callback;
        /// row[1] is not read here. A 7-word MenuStack_Push tail ending in 0x21 closes the body, so
        /// its length is 148 + 48 × rows + 28 bytes. template must hold at least 148 bytes whose
        /// tokens end exactly there.
        /// </summary>
        private static byte[] NativeMenu(byte[] template, string menu, string title,
            string[][] rows)
        {
            byte[] code = new byte[148];
            Buffer.BlockCopy(template, 0, code, 0, code.Length);
            Write(code, 48, Crc(title));
            // Tokenizing the copied prefix also checks that the 148-byte cut falls on a token
            // boundary.
            foreach (int token in Tokens(code))
                if ((Read(code, token) & 0xff) == 7 || (Read(code, token) & 0xff) == 8)
                    if (Read(code, token + 4) == 0x8610f32e)
                        Write(code, token + 4, Crc(menu));

            using (MemoryStream output = new MemoryStream())
            {
                output.Write(code, 0, code.Length);
                foreach (string[] row in rows)
                {
                    // Null rows let callers drop the row of a disabled feature without rebuilding
                    // the array.
                    if (row == null) continue;
                    foreach (uint token in new uint[] {
                        0x0607, Crc(menu), 0x0705, Crc(row[0]), 0x0801, 0x0907,
                        Crc(row[2]), 0x0a01, 0x0307, Crc("Menu_AddOption"), 0x05060320U, 1
                    })
                        Append(output, token);
                }
                foreach (uint token in new uint[] {
                    0x0607, Crc(menu), 0x0307, Crc("MenuStack_Push"), 0x01060320U, 1, 0x21
                })
                    Append(output, token);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Emits CosmicGraphicsOptions as a single page with one row per option, plus a
        /// cosmic_change_&lt;option&gt; function for each option. There are 3 options unless
        /// textRows and sharpening are both set; then there are 4, or 5 with screenBloom. Rows are
        /// spliced between NativeMenu's 148-byte prefix and its 28-byte tail, and branch targets
        /// count words from the start of the finished body. With textRows, a row holds one
        /// cosmic_graphics_value_N key per value. Otherwise it holds the option label and pairs of
        /// VideoChoices labels.
        /// </summary>
        private static void NativeGraphicsChoices(Stream output, byte[] template,
            bool textRows, bool sharpening, bool screenBloom)
        {
            string[] options = !sharpening || !textRows
                ? new string[] { "scale", "aa", "filter" }
                : screenBloom
                    ? new string[] { "scale", "aa", "filter", "sharpen", "bloom" }
                    : new string[] { "scale", "aa", "filter", "sharpen" };
            // Value ids run from starts[i] up to but not including starts[i + 1]: scale 20–22, aa
            // 23–26, filter 27–31, sharpen 32–35 and bloom 36–39. The first three ranges are
            // VideoChoices indexes; all ranges match the cosmic_graphics_value_N keys that
            // NativeEnglish adds.
            int[] starts = new int[] { 20, 23, 27, 32, 36, 40 };
            // With no rows, code is only the 148-byte prefix plus the 28-byte push tail.
            byte[] code = NativeMenu(template, "cosmic_graphics_menu",
                "cosmic_graphics_label", new string[0][]);
            var words = new List<uint>();
            for (int i = 0; i < options.Length; i++)
            {
                string option = options[i];
                if (textRows)
                {
                    words.AddRange(new uint[] {
                        0x0507, Crc("overlay"), 0x00010517U, Crc("cosmic_index_" + option),
                        0x01050120U, 1, 0x0705,
                        Crc("cosmic_graphics_value_" + starts[i])
                    });
                    // Each further value gets a 6-word block. It holds a 0x0403 token whose
                    // operand is the IEEE bits of (float)(value - starts[i]), a fixed word, a 0x1f
                    // branch, and a 0x0705 token with that value's key. For aa, values 24, 25 and
                    // 26 give 1.0, 2.0 and 3.0.
                    for (int value = starts[i] + 1; value < starts[i + 1]; value++)
                    {
                        // The 37 prefix words, plus the words already queued, plus this block's 6
                        // words give the word index just after the block, stored in the
                        // upper-16-bit form InsertRow reads. On scale's first value, 8 words are
                        // queued, so the target is 37 + 8 + 6 = 51.
                        uint target = (uint)(37 + words.Count + 6);
                        words.AddRange(new uint[] {
                            0x0403, BitConverter.ToUInt32(BitConverter.GetBytes(
                                (float)(value - starts[i])), 0),
                            0x02040110U, (target << 16) | 0x021f,
                            0x0705, Crc("cosmic_graphics_value_" + value)
                        });
                    }
                    // Closes a text row with the Menu_AddOption sequence whose callback is
                    // cosmic_change_<option>.
                    words.AddRange(new uint[] {
                        0x0607, Crc("cosmic_graphics_menu"), 0x0801, 0x0907,
                        Crc("cosmic_change_" + option), 0x0a01, 0x0307,
                        Crc("Menu_AddOption"), 0x05060320U, 1
                    });
                    continue;
                }
                // Without textRows, a row starts with 27 words carrying the option label, the
                // cosmic_change callback, and the labels at starts[i] and starts[i] + 1. This path
                // only runs with the three-option list, since textRows being false forces it, so
                // every VideoChoices index used stays below 32.
                words.AddRange(new uint[] {
                    0x0807, Crc("cosmic_graphics_menu"),
                    0x0905, Crc("cosmic_" + option + "_label"),
                    0x0a03, 0x3f800000U, 0x0b07, Crc("cosmic_change_" + option),
                    0x1e07, 0xa6c36cbb, 0x04081e20U, 3,
                    0x000c0817U, 0x90274abc, 0x000d0817U, 0xd035fa87, 0x0e0c0d18U,
                    0x0507, Crc("overlay"), 0x00010517U, Crc("cosmic_index_" + option),
                    0x01050120U, 1,
                    0x1705, Crc(VideoChoices[starts[i]][0]),
                    0x1905, Crc(VideoChoices[starts[i] + 1][0])
                });
                // These blocks are 8 words long, so the target adds 8. The second label belongs to
                // the next value and wraps to starts[i] after the last one: for scale, 21 pairs
                // with 22, and 22 pairs with 20.
                for (int value = starts[i] + 1; value < starts[i + 1]; value++)
                {
                    uint target = (uint)(37 + words.Count + 8);
                    words.AddRange(new uint[] {
                        0x0403, BitConverter.ToUInt32(BitConverter.GetBytes(
                            (float)(value - starts[i])), 0),
                        0x02040110U, (target << 16) | 0x021f,
                        0x1705, Crc(VideoChoices[value][0]),
                        0x1905, Crc(VideoChoices[value + 1 < starts[i + 1] ? value + 1 : starts[i]][0])
                    });
                }
                // Each non-text row ends with these 13 fixed words.
                words.AddRange(new uint[] {
                    0x00160e17U, 0xc5bf6581, 0x00181617U, 0x76971fb1, 0x02161820U, 0x10,
                    0x00160e17U, 0x2470ad3b, 0x00171906U, 0x00181617U, 0x76971fb1,
                    0x02161820U, 0x10
                });
            }
            using (var stream = new MemoryStream()) {
                // Rows go between the 148-byte prefix and the 28-byte push tail, which is why the
                // branch targets count from word 37.
                stream.Write(code, 0, 148);
                foreach (uint word in words) Append(stream, word);
                stream.Write(code, 148, code.Length - 148);
                Function(output, "CosmicGraphicsOptions", 1, stream.ToArray());
            }
            // Each change function calls cosmic_cycle_<option> through overlay, then
            // MenuStack_Pop, then CosmicGraphicsOptions again, for 1 + options.Length records in
            // total.
            foreach (string option in options) {
                using (var stream = new MemoryStream()) {
                    foreach (uint word in new uint[] {
                        0x0507, Crc("overlay"), 0x0207, Crc("overlay"), 0x0217,
                        Crc("cosmic_cycle_" + option), 0x01050020U, 1,
                        0x0207, Crc("MenuStack_Pop"), 0x00050220U, 1,
                        0x00010502U, 0x0207, Crc("CosmicGraphicsOptions"),
                        0x01050220U, 1, 0x21
                    })
                        Append(stream, word);
                    Function(output, "cosmic_change_" + option, 1, stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Builds the graphics page from Menu_AddSliderOption rows instead: one 19-word row each
        /// for scale, aa and filter, placed between the prefix and the tail. It also emits three
        /// cosmic_change_&lt;option&gt; functions that call cosmic_write_&lt;option&gt;, so four
        /// records in all, the same number as the three-option choice page. previousSlider swaps
        /// two words of the read call, and step supplies each row's operand after the 0x0b03 word.
        /// </summary>
        private static void NativeGraphics(Stream output, byte[] template, bool previousSlider)
        {
            string[] options = new string[] { "scale", "aa", "filter" };
            uint[] step = new uint[] {
                0x3f000000U, 0x3eaaaaabU,
                0x3e800000U
            };
            byte[] code = NativeMenu(template, "cosmic_graphics_menu",
                "cosmic_graphics_label", new string[0][]);
            using (MemoryStream stream = new MemoryStream()) {
                stream.Write(code, 0, 148);
                for (int i = 0; i < options.Length; i++) foreach (uint word in new uint[] {
                    0x0807, Crc("cosmic_graphics_menu"),
                    0x0905, Crc("cosmic_" + options[i] + "_label"),
                    0x0507, Crc("overlay"),
                    previousSlider ? 0x0517U : 0x00010517U,
                    Crc("cosmic_read_" + options[i]),
                    previousSlider ? 0x00050120U : 0x01050120U, 1,
                    0x000a0106U, 0x0b03,
                    step[i], 0x0c07, Crc("cosmic_change_" + options[i]),
                    0x0507, Crc("Menu_AddSliderOption"),
                    0x05080520U, 2})
                    Append(stream, word);
                stream.Write(code, 148, code.Length - 148);
                Function(output, "CosmicGraphicsOptions", 1, stream.ToArray());
            }
            foreach (string option in options) {
                using (MemoryStream stream = new MemoryStream()) {
                    foreach (uint word in new uint[] {
                        0x0507, Crc("overlay"), 0x00060106U,
                        0x0207, Crc("overlay"), 0x0217,
                        Crc("cosmic_write_" + option), 0x02050020U, 1, 0x21})
                        Append(stream, word);
                    Function(output, "cosmic_change_" + option, 1, stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Second stage. It takes LegacyFrontend's output, replaces its CosmicVideoOptions wrapper
        /// with a real menu, and appends sub-menus, graphics pages and one &lt;callback&gt;_row
        /// function per video choice in use. The original function with name CRC 0xb4db5294
        /// supplies the 148-byte template for every new menu. The declared function count must
        /// equal the records actually appended, so the count expression and the appends below
        /// change together. A final pass edits one original function in place and points sub-menu
        /// rows at the _row functions.
        /// </summary>
        private static byte[] NativeMenuFrontend(byte[] original,
            bool previousQuitBinding = false, bool buttonIcons = true, bool fps120 = true,
            bool graphics = true, bool customGraphics = true, bool flatGraphics = true,
            bool previousOverlay = false, bool previousSlider = false,
            bool namedChoices = true, bool textRows = true, bool sharpening = true,
            bool screenBloom = true)
        {
            byte[] legacy = LegacyFrontend(original, previousQuitBinding);
            byte[] optionsCode = null;
            int offset = 8;
            // Walks the 103 original records only to find the template; LegacyFrontend has already
            // checked their layout.
            for (int i = 0; i < 103; i++)
            {
                int length = checked((int)Read(original, offset + 8)) * 4;
                if (Read(original, offset) == 0xb4db5294) {
                    optionsCode = new byte[length];
                    Buffer.BlockCopy(original, offset + 12, optionsCode, 0, length);
                }
                offset += 12 + length;
            }
            if (optionsCode == null) throw new InvalidDataException("Original Options menu missing.");

            using (MemoryStream output = new MemoryStream())
            {
                Append(output, 0x1badbabe);
                // The header count is the legacy count plus the appended records. With all
                // defaults: 32 + 2 + 2 + 1 - 0 + 1 - (13 - 2) = 27, which is 5 sub-menus, 6
                // graphics functions (the page plus 5 change functions) and 16 row functions, so
                // 109 becomes 136. Without screenBloom the subtraction is 12 and the total is 26,
                // one change function fewer.
                Append(output, Read(legacy, 4) +
                    (uint)(VideoChoices.Length + 2 + 2 +
                        (buttonIcons ? 1 : -3) -
                        (fps120 ? 0 : 1) +
                        (graphics ? 1 : -4) -
                        (graphics && customGraphics
                            ? (flatGraphics
                                ? (previousOverlay ? 16 : 13) -
                                    (sharpening && namedChoices && textRows &&
                                        !previousOverlay ? (screenBloom ? 2 : 1) : 0)
                                : 1)
                            : 12)));
                offset = 8;
                // Read(legacy, 4) is the count LegacyFrontend wrote. Only CosmicVideoOptions is
                // rebuilt; every other record is copied byte for byte.
                for (int i = 0; i < Read(legacy, 4); i++)
                {
                    int length = checked((int)Read(legacy, offset + 8)) * 4;
                    uint name = Read(legacy, offset);
                    // The video page has four fixed rows, plus the icon and graphics rows when
                    // those features are on; their callbacks are the sub-menu functions appended
                    // below.
                    if (name == Crc("CosmicVideoOptions"))
                        Function(output, "CosmicVideoOptions", 1,
                            NativeMenu(optionsCode, "cosmic_video_menu",
                                "cosmic_video_label", new string[][] {
                                    new string[] { "cosmic_resolution_label", "OUTPUT RESOLUTION", "CosmicResolutionOptions" },
                                    new string[] { "cosmic_frame_limit_label", "FRAME LIMIT", "CosmicFrameOptions" },
                                    new string[] { "cosmic_overlay_label", "SHOW FPS", "CosmicOverlayOptions" },
                                    new string[] { "cosmic_display_label", "DISPLAY MODE", "CosmicDisplayOptions" },
                                    buttonIcons ? new string[] { "cosmic_button_icons_label", "BUTTON ICONS", "CosmicButtonIconOptions" } : null,
                                    graphics ? new string[] { "cosmic_graphics_label", "GRAPHICS QUALITY", "CosmicGraphicsOptions" } : null
                                }));
                    else
                        output.Write(legacy, offset, 12 + length);
                    offset += 12 + length;
                }

                Function(output, "CosmicResolutionOptions", 1,
                    NativeMenu(optionsCode, "cosmic_resolution_menu",
                        "cosmic_resolution_label", new string[][] {
                            VideoChoices[0], VideoChoices[1], VideoChoices[2], VideoChoices[3]
                        }));
                // 120 FPS (index 15) is listed between 60 FPS and UNLIMITED rather than in index
                // order.
                Function(output, "CosmicFrameOptions", 1,
                    NativeMenu(optionsCode, "cosmic_frame_menu",
                        "cosmic_frame_limit_label", new string[][] {
                            VideoChoices[4], VideoChoices[5],
                            fps120 ? VideoChoices[15] : null,
                            VideoChoices[6]
                        }));
                Function(output, "CosmicOverlayOptions", 1,
                    NativeMenu(optionsCode, "cosmic_overlay_menu",
                        "cosmic_overlay_label", new string[][] {
                            VideoChoices[7], VideoChoices[8]
                        }));
                Function(output, "CosmicDisplayOptions", 1,
                    NativeMenu(optionsCode, "cosmic_display_menu",
                        "cosmic_display_label", new string[][] {
                            VideoChoices[9], VideoChoices[10], VideoChoices[11]
                        }));
                if (buttonIcons)
                    Function(output, "CosmicButtonIconOptions", 1,
                        NativeMenu(optionsCode, "cosmic_button_icon_menu",
                            "cosmic_button_icons_label", new string[][] {
                                VideoChoices[12], VideoChoices[13], VideoChoices[14]
                            }));
                // Graphics has three layouts: a single page (overlay-driven, named choices or
                // sliders), nested sub-menus per setting, or one preset list from indexes 16–19.
                if (graphics && customGraphics && flatGraphics)
                {
                    if (previousOverlay)
                    {
                        // With previousOverlay, the page is a single call to cosmic_open_graphics,
                        // followed by the same closing sequence as the row functions with
                        // cosmic_video_menu as parent.
                        using (MemoryStream code = new MemoryStream())
                        {
                            foreach (uint word in new uint[] {
                                0x0507, Crc("overlay"), 0x0207, Crc("overlay"),
                                0x0217, Crc("cosmic_open_graphics"), 0x01050020U, 1,
                                0x0207, Crc("cosmic_video_menu"), 0x0502, 0x00050219U,
                                0x84fe6ee3, 0x0503, 0, 0x00050219U,
                                0xa393d2fb, 0x00010502U, 0x0207,
                                Crc("MenuStack_ShowCurrentMenu"), 0x01050220U, 1, 0x21
                            })
                                Append(code, word);
                            Function(output, "CosmicGraphicsOptions", 1,
                                code.ToArray());
                        }
                    }
                    else if (namedChoices)
                    {
                        NativeGraphicsChoices(output, optionsCode, textRows, sharpening,
                            screenBloom);
                    }
                    else
                    {
                        NativeGraphics(output, optionsCode, previousSlider);
                    }
                }
                else if (graphics && customGraphics)
                {
                    // Nested layout: a three-row page opening the scale, aa and filter sub-menus,
                    // whose rows are VideoChoices 20–22, 23–26 and 27–31.
                    Function(output, "CosmicGraphicsOptions", 1,
                        NativeMenu(optionsCode, "cosmic_graphics_menu",
                            "cosmic_graphics_label", new string[][] {
                                new string[] { "cosmic_scale_label", "INTERNAL RESOLUTION", "CosmicGraphicsScale" },
                                new string[] { "cosmic_aa_label", "ANTI-ALIASING", "CosmicGraphicsAA" },
                                new string[] { "cosmic_filter_label", "TEXTURE FILTERING", "CosmicGraphicsFilter" }
                            }));
                    Function(output, "CosmicGraphicsScale", 1,
                        NativeMenu(optionsCode, "cosmic_scale_menu",
                            "cosmic_scale_label", new string[][] {
                                VideoChoices[20], VideoChoices[21], VideoChoices[22]
                            }));
                    Function(output, "CosmicGraphicsAA", 1,
                        NativeMenu(optionsCode, "cosmic_aa_menu",
                            "cosmic_aa_label", new string[][] {
                                VideoChoices[23], VideoChoices[24], VideoChoices[25], VideoChoices[26]
                            }));
                    Function(output, "CosmicGraphicsFilter", 1,
                        NativeMenu(optionsCode, "cosmic_filter_menu",
                            "cosmic_filter_label", new string[][] {
                                VideoChoices[27], VideoChoices[28], VideoChoices[29],
                                VideoChoices[30], VideoChoices[31]
                            }));
                }
                else if (graphics)
                {
                    Function(output, "CosmicGraphicsOptions", 1,
                        NativeMenu(optionsCode, "cosmic_graphics_menu",
                            "cosmic_graphics_label", new string[][] {
                                VideoChoices[16], VideoChoices[17], VideoChoices[18], VideoChoices[19]
                            }));
                }
                // Emits one <callback>_row function per VideoChoices entry still in use. Indexes
                // 20–31 only appear as rows in the nested sub-menus and 16–19 only in the preset
                // list, while 120 FPS, graphics and icon entries follow their flags.
                foreach (string[] choice in VideoChoices)
                {
                    // IndexOf compares by reference, and every entry is a separate array, so this
                    // is the loop position.
                    int fn = Array.IndexOf(VideoChoices, choice);
                    if (fn >= 20 && (!graphics || !customGraphics || flatGraphics))
                        continue;
                    if (fn >= 16 && fn < 20 && graphics && customGraphics)
                        continue;
                    if (!fps120 && choice[2] == "cosmic_set_120")
                        continue;
                    if (!graphics && choice[2].StartsWith("cosmic_graphics_",
                        StringComparison.Ordinal))
                        continue;
                    if (!buttonIcons && choice[2].StartsWith("cosmic_icons_",
                        StringComparison.Ordinal))
                        continue;
                    using (MemoryStream code = new MemoryStream())
                    {
                        foreach (uint word in new uint[] {
                            0x0507, Crc("overlay"), 0x0207, Crc("overlay"),
                            0x0217, Crc(choice[2]), 0x01050020U, 1
                        })
                            Append(code, word);
                        // Maps an index to the sub-menu that lists it, whose CRC the body embeds
                        // after the call. Index 15 would fall into the fn < 16 icon range, so the
                        // cosmic_set_120 test sends it to cosmic_frame_menu instead.
                        string parent = fn < 4 ? "cosmic_resolution_menu"
                            : fn < 7 || choice[2] == "cosmic_set_120" ? "cosmic_frame_menu"
                            : fn < 9 ? "cosmic_overlay_menu"
                            : fn < 12 ? "cosmic_display_menu"
                            : fn < 16 ? "cosmic_button_icon_menu"
                            : fn < 20 ? "cosmic_graphics_menu"
                            : fn < 23 ? "cosmic_scale_menu"
                            : fn < 27 ? "cosmic_aa_menu" : "cosmic_filter_menu";
                        // After the overlay call to choice[2], the body names the parent menu CRC
                        // and ends with MenuStack_ShowCurrentMenu and 0x21, under the name
                        // choice[2] + "_row".
                        foreach (uint word in new uint[] {
                            0x0207, Crc(parent), 0x0502, 0x00050219U,
                            0x84fe6ee3, 0x0503, 0, 0x00050219U,
                            0xa393d2fb, 0x00010502U, 0x0207,
                            Crc("MenuStack_ShowCurrentMenu"), 0x01050220U, 1, 0x21
                        })
                            Append(code, word);
                        Function(output, choice[2] + "_row", 1, code.ToArray());
                    }
                }

                // A second pass over the finished buffer edits words in place at offset + 12 +
                // token, where offset + 12 is the record's body start.
                byte[] menus = output.ToArray();
                offset = 8;
                for (int i = 0; i < Read(menus, 4); i++)
                {
                    int length = checked((int)Read(menus, offset + 8)) * 4;
                    byte[] code = new byte[length];
                    Buffer.BlockCopy(menus, offset + 12, code, 0, length);
                    uint name = Read(menus, offset);
                    // Name CRC 0x74380098 identifies one original function. Four words at fixed
                    // byte positions in its body must match; then two of them are rewritten. A
                    // mismatch throws, so a different body is never edited at those positions.
                    if (name == 0x74380098)
                    {
                        if (Read(code, 1108) != 0x1404 || Read(code, 1112) != 0x636c6173 ||
                            Read(code, 1232) != 0x0144111f || Read(code, 1256) != 0x41100000)
                            throw new InvalidDataException("Unexpected classic cheat script.");
                        Write(menus, offset + 12 + 1232, 0x00111106);
                        Write(menus, offset + 12 + 1256, 0x41980000);
                    }
                    // In sub-menus built from VideoChoices rows, every opcode-7 operand equal to a
                    // choice's callback CRC is replaced with that choice's _row CRC.
                    // CosmicGraphicsOptions is included only when NativeMenu or the
                    // previousOverlay body built it, not for the single named-choice or slider
                    // page.
                    if (name == Crc("CosmicResolutionOptions") ||
                        name == Crc("CosmicFrameOptions") ||
                        name == Crc("CosmicOverlayOptions") ||
                        name == Crc("CosmicDisplayOptions") ||
                        name == Crc("CosmicButtonIconOptions") ||
                        (((!graphics || !customGraphics || !flatGraphics || previousOverlay) &&
                            name == Crc("CosmicGraphicsOptions")) ||
                         name == Crc("CosmicGraphicsScale") ||
                         name == Crc("CosmicGraphicsAA") ||
                         name == Crc("CosmicGraphicsFilter")))
                    {
                        // Every such token is tested against every choice. Only opcode-7 tokens
                        // are considered, which covers the 0x0907 callback word NativeMenu emits.
                        foreach (int token in Tokens(code))
                            if ((Read(code, token) & 0xff) == 7)
                                foreach (string[] choice in VideoChoices)
                                    if (Read(code, token + 4) == Crc(choice[2]))
                                        Write(menus, offset + 12 + token + 4,
                                            Crc(choice[2] + "_row"));
                    }
                    offset += 12 + length;
                }
                return menus;
            }
        }

        /// <summary>
        /// Public frontend build, with previousQuitBinding false and every other flag at its
        /// default.
        /// </summary>
        public static byte[] Frontend(byte[] original)
        {
            return Frontend(original, false);
        }

        /// <summary>
        /// The full pipeline: NativeMenuFrontend (through RathFrontend), then
        /// AllAliensPatch.Frontend, then HeroTimeFrontend. original is also passed to the last
        /// stage, which takes its template from it. albedoHud only affects that last stage.
        /// </summary>
        private static byte[] Frontend(byte[] original, bool previousQuitBinding,
            bool albedoHud = true, bool buttonIcons = true, bool fps120 = true,
            bool graphics = true, bool customGraphics = true, bool flatGraphics = true,
            bool previousOverlay = false, bool previousSlider = false,
            bool namedChoices = true, bool textRows = true, bool sharpening = true,
            bool screenBloom = true)
        {
            byte[] allAliens = AllAliensPatch.Frontend(RathFrontend(original, previousQuitBinding,
                buttonIcons, fps120, graphics, customGraphics, flatGraphics,
                previousOverlay, previousSlider, namedChoices, textRows, sharpening,
                screenBloom));
            return HeroTimeFrontend(original, allAliens, albedoHud);
        }

        /// <summary>
        /// Third stage. It renames the single GameplayMenu_Enter record to CosmicStandardGameplay
        /// and appends a new GameplayMenu_Enter opening a two-row menu (standard and extras). It
        /// also appends the CosmicGameplayExtras page, CosmicToggleHeroTime and, with albedoHud,
        /// the CosmicToggleAlbedoHud wrapper; these 3 or 4 records are what the header count adds.
        /// The template is the function with name CRC 0xb4db5294, taken from original, where its
        /// body does not contain the spliced video row.
        /// </summary>
        private static byte[] HeroTimeFrontend(byte[] original, byte[] menus, bool albedoHud)
        {
            byte[] template = null;
            int offset = 8;
            for (int i = 0; i < Read(original, 4); i++)
            {
                int length = checked((int)Read(original, offset + 8)) * 4;
                if (Read(original, offset) == 0xb4db5294)
                {
                    template = new byte[length];
                    Buffer.BlockCopy(original, offset + 12, template, 0, length);
                }
                offset += 12 + length;
            }
            if (template == null) throw new InvalidDataException("Original Extras menu template missing.");

            using (MemoryStream output = new MemoryStream())
            {
                Append(output, 0x1badbabe);
                Append(output, Read(menus, 4) + (albedoHud ? 4U : 3U));
                offset = 8;
                int entries = 0;
                for (int i = 0; i < Read(menus, 4); i++)
                {
                    int length = checked((int)Read(menus, offset + 8)) * 4;
                    uint name = Read(menus, offset);
                    // The renamed record keeps the original body, and the new GameplayMenu_Enter's
                    // STANDARD row calls it by its new name.
                    if (name == Crc("GameplayMenu_Enter"))
                    {
                        name = Crc("CosmicStandardGameplay");
                        entries++;
                    }
                    Append(output, name);
                    // Copies the argument count, word count and body in one write; only the name
                    // word is replaced.
                    output.Write(menus, offset + 4, 8 + length);
                    offset += 12 + length;
                }
                if (entries != 1) throw new InvalidDataException("Original Gameplay entry missing.");
                Function(output, "GameplayMenu_Enter", 1,
                    NativeMenu(template, "cosmic_gameplay_root",
                        "cosmic_gameplay_label", new string[][] {
                            new string[] { "cosmic_standard_label", "STANDARD",
                                "CosmicStandardGameplay" },
                            new string[] { "cosmic_extras_label", "EXTRAS",
                                "CosmicGameplayExtras" }
                        }));
                byte[] extras = NativeMenu(template, "cosmic_extras_menu",
                    "cosmic_extras_label", new string[0][]);
                using (MemoryStream extra = new MemoryStream()) {
                    extra.Write(extras, 0, 148);
                    // Each choice is a label key, the name passed to the overlay read, and a
                    // callback.
                    var choices = new List<string[]> {
                        new string[] { "cosmic_all_aliens_label", "cosmic_all_aliens_enabled",
                            "CosmicToggleAllAliens" },
                        new string[] { "cosmic_hero_label", "cosmic_hero_enabled",
                            "CosmicToggleHeroTime" }
                    };
                    if (albedoHud)
                        choices.Add(new string[] { "cosmic_albedo_hud_label",
                            "cosmic_albedo_hud_enabled", "CosmicToggleAlbedoHud" });
                    // Each toggle row adds 24 fixed words between the prefix and tail; it ends
                    // with the same 0x1e07, 0xa6c36cbb pair used in the non-text graphics rows.
                    foreach (string[] choice in choices)
                        foreach (uint word in new uint[] {
                            0x0807, Crc("cosmic_extras_menu"), 0x0905, Crc(choice[0]),
                            0x1d07, Crc("overlay"), 0x00281d06U, 0x001e1d17U, Crc(choice[1]),
                            0x01281e20U, 1, 0x0203, 0x3f800000U, 0x0a020110U,
                            0x0b07, Crc(choice[2]), 0x00280806U, 0x00290906U,
                            0x002a0a06U, 0x002b0b06U,
                            0x1e07, 0xa6c36cbb, 0x04281e20U, 3 })
                            Append(extra, word);
                    extra.Write(extras, 148, extras.Length - 148);
                    Function(output, "CosmicGameplayExtras", 1, extra.ToArray());
                }
                using (MemoryStream hero = new MemoryStream())
                {
                    // CosmicToggleHeroTime is a plain overlay call to cosmic_toggle_hero_time,
                    // ending in 0x21.
                    foreach (uint word in new uint[] {
                        0x0507, Crc("overlay"), 0x0207, Crc("overlay"), 0x0217,
                        Crc("cosmic_toggle_hero_time"), 0x01050020U, 1, 0x21 })
                        Append(hero, word);
                    Function(output, "CosmicToggleHeroTime", 1, hero.ToArray());
                }
                if (albedoHud)
                    Wrapper(output, "CosmicToggleAlbedoHud", "cosmic_toggle_albedo_hud");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Forwards every flag unchanged to NativeMenuFrontend, so the two produce identical bytes
        /// for the same arguments.
        /// </summary>
        private static byte[] RathFrontend(byte[] original, bool previousQuitBinding = false,
            bool buttonIcons = true, bool fps120 = true, bool graphics = true,
            bool customGraphics = true, bool flatGraphics = true,
            bool previousOverlay = false, bool previousSlider = false,
            bool namedChoices = true, bool textRows = true, bool sharpening = true,
            bool screenBloom = true)
        {
            return NativeMenuFrontend(original, previousQuitBinding, buttonIcons,
                fps120, graphics, customGraphics, flatGraphics, previousOverlay,
                previousSlider, namedChoices, textRows, sharpening, screenBloom);
        }

        /// <summary>
        /// First-stage text table: the unmodified table, which must match EnglishHash, with two
        /// entries appended for the labels of the pause and options rows that LegacyFrontend adds.
        /// Each entry is the key CRC, the byte length including the terminating zero, and then the
        /// ASCII text, which is the layout TextKeys checks.
        /// </summary>
        private static byte[] LegacyEnglish(byte[] original)
        {
            if (Hash(original) != EnglishHash)
                throw new InvalidDataException("Unsupported original English text table.");
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(original, 0, original.Length);
                foreach (string[] entry in new string[][] {
                    new string[] { "cosmic_quit_to_launcher_label", "QUIT TO LAUNCHER" },
                    new string[] { "cosmic_video_label", "VIDEO" }
                })
                {
                    // The length counts the zero, so "VIDEO" takes 6 bytes. Entries are not padded
                    // to a word boundary.
                    byte[] text = Encoding.ASCII.GetBytes(entry[1] + "\0");
                    Append(output, Crc(entry[0]));
                    Append(output, (uint)text.Length);
                    output.Write(text, 0, text.Length);
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Public English table: NativeEnglish with albedoHud on, previewLabel off and every other
        /// flag on, then AllAliensPatch.English applied. IsAuthoredTranslation tries this same
        /// build first.
        /// </summary>
        public static byte[] English(byte[] original)
        {
            return AllAliensPatch.English(NativeEnglish(original, true, false, true, true,
                true, true, true, true, true, true));
        }

        /// <summary>
        /// Builds the text table that goes with a given set of frontend flags: LegacyEnglish's
        /// table followed by one entry per label key. It starts from all VideoChoices (key and
        /// English text; the callback element is not used), then removes and adds entries according
        /// to the flags. Keys must stay unique because TextKeys rejects duplicates.
        /// </summary>
        private static byte[] NativeEnglish(byte[] original, bool albedoHud = true,
            bool previewLabel = false, bool buttonIcons = true, bool fps120 = true,
            bool graphics = true, bool customGraphics = true, bool flatGraphics = true,
            bool textRows = true, bool sharpening = true, bool screenBloom = true)
        {
            using (MemoryStream output = new MemoryStream())
            {
                byte[] legacy = LegacyEnglish(original);
                output.Write(legacy, 0, legacy.Length);
                var values = new List<string[]>(VideoChoices);
                if (graphics && customGraphics) {
                    // Custom graphics drops the four preset entries 16–19. The list positions
                    // after them shift down by four, so the loop below reads VideoChoices directly
                    // rather than values.
                    values.RemoveRange(16, 4);
                    if (flatGraphics)
                    {
                        // The single text-row page adds cosmic_graphics_value_20 through _31, each
                        // prefixed with its setting name. Index 24 gives the key
                        // cosmic_graphics_value_24 with the text "ANTI-ALIASING  -  OFF".
                        if (textRows)
                            for (int i = 20; i < 32; i++)
                            {
                                string prefix = i < 23 ? "INTERNAL RESOLUTION"
                                    : i < 27 ? "ANTI-ALIASING" : "TEXTURE FILTERING";
                                values.Add(new string[] { "cosmic_graphics_value_" + i,
                                    prefix + "  -  " + VideoChoices[i][1] });
                            }
                    }
                    // Sharpening and bloom have no VideoChoices entries, so their values 32–39 are
                    // written out here using the same four level names, matching the starts ranges
                    // in NativeGraphicsChoices.
                    if (flatGraphics)
                    {
                        if (textRows && sharpening)
                        {
                            string[] sharpness = new string[] { "ORIGINAL", "LOW", "MEDIUM", "HIGH" };
                            for (int i = 0; i < sharpness.Length; i++)
                                values.Add(new string[] { "cosmic_graphics_value_" + (32 + i),
                                    "SHARPENING  -  " + sharpness[i] });
                            if (screenBloom)
                                for (int i = 0; i < sharpness.Length; i++)
                                    values.Add(new string[] { "cosmic_graphics_value_" + (36 + i),
                                        "SCREEN BLOOM  -  " + sharpness[i] });
                        }
                    }
                    values.Add(new string[] { "cosmic_scale_label", "INTERNAL RESOLUTION" });
                    values.Add(new string[] { "cosmic_aa_label", "ANTI-ALIASING" });
                    values.Add(new string[] { "cosmic_filter_label", "TEXTURE FILTERING" });
                }
                else if (graphics)
                {
                    // The preset layout keeps 16–19 and drops the twelve per-setting entries
                    // 20–31.
                    values.RemoveRange(20, 12);
                }
                // With graphics off, every cosmic_graphics_ key is removed, including any the
                // branches above kept.
                if (!graphics)
                    values.RemoveAll(row => row[0].StartsWith("cosmic_graphics_",
                        StringComparison.Ordinal));
                if (graphics)
                    values.Add(new string[] { "cosmic_graphics_label",
                        customGraphics && flatGraphics ? "GRAPHICS" : "GRAPHICS QUALITY" });
                if (!fps120)
                    values.RemoveAll(row => row[0] == "cosmic_fps_120");
                if (!buttonIcons)
                    values.RemoveAll(row => row[0].StartsWith("cosmic_icons_",
                        StringComparison.Ordinal));
                if (buttonIcons)
                    values.Add(new string[] { "cosmic_button_icons_label", "BUTTON ICONS" });
                values.Add(new string[] { "cosmic_resolution_label", "OUTPUT RESOLUTION" });
                values.Add(new string[] { "cosmic_frame_limit_label", "FRAME LIMIT" });
                values.Add(new string[] { "cosmic_gameplay_label", "GAMEPLAY" });
                values.Add(new string[] { "cosmic_standard_label", "STANDARD" });
                values.Add(new string[] { "cosmic_extras_label", "EXTRAS" });
                values.Add(new string[] { "cosmic_hero_label", "HERO TIME (L3)" });
                if (albedoHud) values.Add(new string[] { "cosmic_albedo_hud_label",
                    previewLabel ? "ALBEDO HUD PREVIEW" : "PLAY AS ALBEDO" });
                values.Add(new string[] { "cosmic_overlay_label", "SHOW FPS" });
                values.Add(new string[] { "cosmic_display_label", "DISPLAY MODE" });
                values.Add(new string[] { "cosmic_wipe_label", "WIPE DATA" });
                values.Add(new string[] { "cosmic_wipe_question",
                    "RESET PROGRESS? BACKUP KEPT. RETURNING TO LAUNCHER." });
                // Entries are appended in list order after the legacy entries, in the same layout
                // as LegacyEnglish uses.
                foreach (string[] entry in values)
                {
                    byte[] text = Encoding.ASCII.GetBytes(entry[1] + "\0");
                    Append(output, Crc(entry[0]));
                    Append(output, (uint)text.Length);
                    output.Write(text, 0, text.Length);
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Parses a text table and returns its key set. It throws InvalidDataException on a bad
        /// header or a size over 16,777,216 bytes. It also throws on an entry of zero length, one
        /// running past the end, a duplicate key, or text not ending in a zero byte. A table
        /// holding only the header yields an empty set.
        /// </summary>
        private static HashSet<uint> TextKeys(byte[] bytes)
        {
            if (bytes.Length < 4 || bytes.Length > 16777216 || Read(bytes, 0) != 0x1badbabe)
                throw new InvalidDataException("Invalid translation table header or size.");
            var keys = new HashSet<uint>();
            int offset = 4;
            while (offset < bytes.Length) {
                uint key = Read(bytes, offset), length = Read(bytes, offset + 4);
                // length is compared with the bytes left after the 8-byte entry header. Read has
                // already ensured that header fits, so the right side is never negative. keys.Add
                // returning false marks a duplicate.
                if (length == 0 || length > bytes.Length - offset - 8 || !keys.Add(key))
                    throw new InvalidDataException("Truncated or duplicate translation entry.");
                int size = checked((int)length);
                // Only the last byte of the text has to be zero; zeros earlier in the text are
                // accepted.
                if (bytes[offset + 8 + size - 1] != 0)
                    throw new InvalidDataException("Translation text is not terminated.");
                offset += 8 + size;
            }
            if (offset != bytes.Length) throw new InvalidDataException("Invalid translation table boundary.");
            return keys;
        }
        /// <summary>
        /// Combines a translated copy of the original table with the entries English appends. The
        /// translation must have exactly the original's key set, though order and text may differ.
        /// The result is the translation followed by englishTable's bytes past original.Length,
        /// revalidated so that a duplicate or malformed entry throws. A 1,000-byte translation with
        /// 400 appended bytes gives 1,400 bytes.
        /// </summary>
        public static byte[] MergeTranslation(byte[] original, byte[] translation)
        {
            byte[] englishTable = English(original);
            if (!TextKeys(original).SetEquals(TextKeys(translation)))
                throw new InvalidDataException("The translation must contain exactly the supported game's text IDs.");
            using (MemoryStream merged = new MemoryStream())
            {
                merged.Write(translation, 0, translation.Length);
                // Everything English added beyond the original's length is copied as is, so the
                // new menu labels stay in English.
                merged.Write(englishTable, original.Length, englishTable.Length - original.Length);
                byte[] result = merged.ToArray();
                TextKeys(result);  // verifies the merged file's structure
                return result;
            }
        }

        /// <summary>
        /// Validates and stores a translation at storedPatch, then patches the game folder with it.
        /// Ensure runs first with the stored translation or none, so a folder it rejects stops the
        /// install before storedPatch changes. The merge against the backed-up original must
        /// succeed before the new file is written through a .new temporary file. The final Ensure
        /// writes the merged table into xbx_us.txt.
        /// </summary>
        public static void InstallTranslation(string gameFolder, string storedPatch, byte[] translation)
        {
            byte[] previous = File.Exists(storedPatch) ? File.ReadAllBytes(storedPatch) : null;
            Ensure(gameFolder, previous);
            string xbxPath = Path.Combine(gameFolder, "global", "scripts", "xbx_us.txt");
            byte[] original = File.ReadAllBytes(xbxPath + ".cosmic-original");
            // The merged bytes are discarded; the final Ensure rebuilds them from translation.
            MergeTranslation(original, translation);  // validates before installing
            Directory.CreateDirectory(Path.GetDirectoryName(storedPatch));
            string temporary = storedPatch + ".new";
            File.WriteAllBytes(temporary, translation);
            // File.Replace needs an existing destination, so a first install moves the temporary
            // file instead.
            if (previous == null) File.Move(temporary, storedPatch);
            else File.Replace(temporary, storedPatch, null);
            Ensure(gameFolder, translation);
        }

        /// <summary>
        /// Decides whether a current English table matches what MergeTranslation produces for some
        /// supported build. For a variant to match, its appended tail (bytes past original.Length)
        /// must equal the last bytes of current, and both tables must have the same key set. The
        /// original part of current may hold any text, which is what lets translated tables pass.
        /// Any parse failure returns false.
        /// </summary>
        private static bool IsAuthoredTranslation(byte[] original, byte[] current)
        {
            try
            {
                // The argument order is albedoHud, previewLabel, buttonIcons, fps120, graphics,
                // customGraphics, flatGraphics, textRows, sharpening and screenBloom. The
                // withoutIcons, withoutFps120 and withoutGraphics builds clear flags cumulatively:
                // withoutIcons also turns off fps120 and graphics, and withoutFps120 also turns
                // off graphics.
                byte[] withoutAlbedo = NativeEnglish(original, false, false, true, true, true, true, true, true, true, true);
                byte[] previewAlbedo = NativeEnglish(original, true, true, true, true, true, true, true, true, true, true);
                byte[] withoutIcons = NativeEnglish(original, true, false, false, false, false, true, true, true, true, true);
                byte[] withoutFps120 = NativeEnglish(original, true, false, true, false, false, true, true, true, true, true);
                byte[] withoutGraphics = NativeEnglish(original, true, false, true, true, false, true, true, true, true, true);
                byte[] withoutBloom = NativeEnglish(original, true, false, true, true, true, true, true, true, true, false);
                byte[] withoutSharpening = NativeEnglish(original, true, false, true, true, true, true, true, true, false, true);
                byte[] withoutTextRows = NativeEnglish(original, true, false, true, true, true, true, true, false, true, true);
                byte[] withoutFlatGraphics = NativeEnglish(original, true, false, true, true, true, true, false, true, true, true);
                byte[] withoutCustomGraphics = NativeEnglish(original, true, false, true, true, true, false, true, true, true, true);
                // Each build is tried both with and without AllAliensPatch.English applied on top.
                var variants = new byte[][] {
                    English(original),
                    NativeEnglish(original, true, false, true, true, true, true, true, true, true, true),
                    AllAliensPatch.English(withoutBloom), withoutBloom,
                    AllAliensPatch.English(withoutSharpening), withoutSharpening,
                    AllAliensPatch.English(withoutTextRows), withoutTextRows,
                    AllAliensPatch.English(withoutFlatGraphics), withoutFlatGraphics,
                    AllAliensPatch.English(withoutCustomGraphics), withoutCustomGraphics,
                    AllAliensPatch.English(withoutGraphics), withoutGraphics,
                    AllAliensPatch.English(withoutFps120), withoutFps120,
                    AllAliensPatch.English(withoutIcons), withoutIcons,
                    AllAliensPatch.English(withoutAlbedo), withoutAlbedo,
                    AllAliensPatch.English(previewAlbedo), previewAlbedo
                };
                foreach (byte[] variant in variants)
                {
                    int extra = variant.Length - original.Length;
                    // current needs room for the tail plus at least the 4-byte header.
                    if (current.Length < extra + 4) continue;
                    // Key sets are compared first. If TextKeys throws on a malformed current, the
                    // catch below returns false.
                    if (!TextKeys(variant).SetEquals(TextKeys(current))) continue;
                    bool same = true;
                    for (int i = 0; i < extra; i++)
                        if (variant[original.Length + i] != current[current.Length - extra + i])
                            { same = false; break; }
                    if (same) return true;
                }
            }
            catch (InvalidDataException) { return false; }
            return false;
        }

        /// <summary>
        /// Copies a built frontend unchanged except for CosmicVideoOptions, whose body becomes an
        /// overlay call to cosmic_preview_video followed by the closing menu sequence. The header
        /// is copied as is because one record is swapped for one. Exactly one such record must
        /// exist, and the walk must end at the end of the buffer.
        /// </summary>
        private static byte[] PreviewVideoPage(byte[] menus)
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(menus, 0, 8);
                int offset = 8;
                int count = 0;
                for (int i = 0; i < Read(menus, 4); i++)
                {
                    int length = checked((int)Read(menus, offset + 8)) * 4;
                    if (Read(menus, offset) == Crc("CosmicVideoOptions"))
                    {
                        using (MemoryStream code = new MemoryStream())
                        {
                            foreach (uint word in new uint[] {
                                0x0507, Crc("overlay"), 0x0207, Crc("overlay"), 0x0217,
                                Crc("cosmic_preview_video"), 0x01050020U, 1,
                                0x0207, 0x8610f32e, 0x0502, 0x00050219U,
                                0x84fe6ee3, 0x0503, 0, 0x00050219U,
                                0xa393d2fb, 0x00010502U, 0x0207,
                                Crc("MenuStack_ShowCurrentMenu"), 0x01050220U, 1, 0x21
                            })
                                Append(code, word);
                            Function(output, "CosmicVideoOptions", 1, code.ToArray());
                        }
                        count++;
                    }
                    else output.Write(menus, offset, 12 + length);
                    offset += 12 + length;
                }
                if (count != 1 || offset != menus.Length)
                    throw new InvalidDataException("Options preview entry mismatch.");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Brings menu.ds to the AllAliensPatch build of its original (AlignPauseHighlight, then
        /// GuardCheatBackdropCleanup, then MenuMouseHooks). The original is the .cosmic-original
        /// backup if one exists, otherwise the current file, and it must match a fixed SHA-256.
        /// Nothing is written when the current file already equals the target. Otherwise the file
        /// is overwritten only if it equals the original, one of the two intermediate builds, or a
        /// mouse variant IsMenuMouseVariant accepts; anything else throws IOException. The backup
        /// is created once, before the first write.
        /// </summary>
        private static void EnsurePauseHighlight(string scripts)
        {
            string path = Path.Combine(scripts, "menu.ds");
            string backup = path + ".cosmic-original";
            byte[] current = File.ReadAllBytes(path);
            bool alreadyBackedUp = File.Exists(backup);
            byte[] original = alreadyBackedUp ? File.ReadAllBytes(backup) : current;
            if (Hash(original) != "59d49d773e53ba9f2c2e94ae0a31f31843638211dcb7ea51aeb6856465f77d47")
                throw new InvalidDataException("Unsupported original menu script.");
            byte[] aligned = AllAliensPatch.AlignPauseHighlight(original);
            byte[] cleanup = AllAliensPatch.GuardCheatBackdropCleanup(aligned);
            byte[] patched = AllAliensPatch.MenuMouseHooks(cleanup);
            string currentHash = Hash(current);
            if (currentHash == Hash(patched)) return;
            if (currentHash != "59d49d773e53ba9f2c2e94ae0a31f31843638211dcb7ea51aeb6856465f77d47" &&
                    currentHash != Hash(aligned) && currentHash != Hash(cleanup) &&
                !AllAliensPatch.IsMenuMouseVariant(current, cleanup))
                throw new IOException("Another version modified menu.ds.");
            if (!alreadyBackedUp) File.WriteAllBytes(backup, original);
            // A sibling temporary file is swapped in with File.Replace, so menu.ds is replaced as
            // a whole rather than rewritten in place.
            string temporary = path + ".cosmic-new";
            File.WriteAllBytes(temporary, patched);
            File.Replace(temporary, path, null);
        }

        /// <summary>
        /// Same procedure for misscr.ds, with a single AllAliensPatch step. Besides the finished
        /// target, only the unmodified original is accepted as a starting state.
        /// </summary>
        private static void EnsureLevelSelectMouse(string scripts)
        {
            string path = Path.Combine(scripts, "misscr.ds");
            string backup = path + ".cosmic-original";
            byte[] current = File.ReadAllBytes(path);
            bool alreadyBackedUp = File.Exists(backup);
            byte[] original = alreadyBackedUp ? File.ReadAllBytes(backup) : current;
            if (Hash(original) != "9d22a0ab86701324881bae5b2feddcb5b6da22f0b1e8f7f8082a53157434ac93")
                throw new InvalidDataException("Unsupported original mission script.");
            byte[] patched = AllAliensPatch.LevelSelectMouseHooks(original);
            string currentHash = Hash(current);
            if (currentHash == Hash(patched)) return;
            if (currentHash != "9d22a0ab86701324881bae5b2feddcb5b6da22f0b1e8f7f8082a53157434ac93")
                throw new IOException("Another version modified misscr.ds.");
            if (!alreadyBackedUp) File.WriteAllBytes(backup, original);
            string temporary = path + ".cosmic-new";
            File.WriteAllBytes(temporary, patched);
            File.Replace(temporary, path, null);
        }

        /// <summary>
        /// Makes the game folder hold the current frontend.ds and xbx_us.txt builds, optionally
        /// with a translation merged into the text. The target frontend is built through a chain of
        /// AllAliensPatch steps. The intermediate results and many other flag combinations are
        /// computed only so that their hashes can recognise a folder patched by an earlier build.
        /// If either current file matches nothing known, IOException is thrown before anything is
        /// written.
        /// </summary>
        public static void Ensure(string gameFolder, byte[] translation = null)
        {
            string scripts = Path.Combine(gameFolder, "global", "scripts");
            string frontend = Path.Combine(scripts, "frontend.ds");
            string english = Path.Combine(scripts, "xbx_us.txt");
            string frontendBackup = frontend + ".cosmic-original";
            string englishBackup = english + ".cosmic-original";
            // Backups take precedence over the live files, so a patched folder is rebuilt from
            // unmodified input. Without backups, the live files must pass the hash checks inside
            // LegacyFrontend and LegacyEnglish.
            byte[] originalFrontend = File.ReadAllBytes(File.Exists(frontendBackup)
                ? frontendBackup : frontend);
            byte[] originalEnglish = File.ReadAllBytes(File.Exists(englishBackup)
                ? englishBackup : english);
            // nativeFrontend holds the plain Frontend build for now and is reassigned to the final
            // target further down.
            byte[] nativeFrontend = Frontend(originalFrontend);
            byte[] mergedEnglish = translation == null ? English(originalEnglish)
                : MergeTranslation(originalEnglish, translation);
            // The target chain is Frontend, PreviewVideoPage, SettingsPreview,
            // StyledGameplayPreview with 0, StyledSoundPreview(false), StyledOptionsHub,
            // AlignPauseMenu(false), SyncLauncherGameplay, PreserveCheatBackdropOnRefresh and
            // MenuCursorHooks. The standard, extras, input, graphics and accessibility previews
            // only feed the recognition list.
            byte[] previewNativeFrontend = PreviewVideoPage(nativeFrontend);
            byte[] previewSettingsFrontend = AllAliensPatch.SettingsPreview(
                originalFrontend, previewNativeFrontend);
            byte[] previewGameplayFrontend = AllAliensPatch.StyledGameplayPreview(
                originalFrontend, previewSettingsFrontend, 0);
            byte[] previewSoundFrontend = AllAliensPatch.StyledSoundPreview(
                previewGameplayFrontend, false);
            byte[] previewOptionsFrontend = AllAliensPatch.StyledOptionsHub(
                previewSoundFrontend);
            byte[] previewStandardFrontend = AllAliensPatch.StyledSoundPreview(
                previewGameplayFrontend, true);
            byte[] previewExtrasFrontend = AllAliensPatch.StyledGameplayPreview(
                originalFrontend, previewSettingsFrontend, 1);
            byte[] previewInputFrontend = AllAliensPatch.StyledGameplayPreview(
                originalFrontend, previewSettingsFrontend, 2);
            byte[] previewGraphicsFrontend = AllAliensPatch.StyledGameplayPreview(
                originalFrontend, previewSettingsFrontend, 3);
            byte[] previewAccessibilityFrontend = AllAliensPatch.StyledGameplayPreview(
                originalFrontend, previewSettingsFrontend, 4);
            // AlignPauseMenu with true, and every *Target value built from a fresh Frontend, serve
            // only to recognise existing files.
            byte[] pausePreviewFrontend = AllAliensPatch.AlignPauseMenu(
                previewOptionsFrontend, true);
            byte[] pauseTargetFrontend = AllAliensPatch.AlignPauseMenu(
                Frontend(originalFrontend), true);
            // These aliases keep the arrays from before SyncLauncherGameplay reassigns the pause
            // variables, so both states stay recognisable.
            byte[] backendHighlightFrontend = pausePreviewFrontend;
            byte[] backendHighlightTarget = pauseTargetFrontend;
            byte[] cinematicPausePreview = AllAliensPatch.AlignPauseMenu(
                previewOptionsFrontend, false);
            byte[] cinematicPauseTarget = AllAliensPatch.AlignPauseMenu(
                Frontend(originalFrontend), false);
            cinematicPausePreview = AllAliensPatch.SyncLauncherGameplay(
                cinematicPausePreview, false);
            pausePreviewFrontend = AllAliensPatch.SyncLauncherGameplay(
                pausePreviewFrontend, false);
            cinematicPauseTarget = AllAliensPatch.SyncLauncherGameplay(
                cinematicPauseTarget, false);
            pauseTargetFrontend = AllAliensPatch.SyncLauncherGameplay(
                pauseTargetFrontend, false);
            byte[] cheatPreview = AllAliensPatch.PreserveCheatBackdropOnRefresh(
                cinematicPausePreview);
            byte[] cheatTarget = AllAliensPatch.PreserveCheatBackdropOnRefresh(
                cinematicPauseTarget);
            nativeFrontend = AllAliensPatch.MenuCursorHooks(cheatPreview);
            byte[] currentFrontend = File.ReadAllBytes(frontend);
            byte[] currentEnglish = File.ReadAllBytes(english);

            string frontendHash = Hash(nativeFrontend);
            string englishHash = Hash(mergedEnglish);
            string currentFrontendHash = Hash(currentFrontend);
            // Both main files are already current, so only the two side scripts are checked; their
            // state is not implied by these hashes.
            if (currentFrontendHash == frontendHash && Hash(currentEnglish) == englishHash) {
                EnsurePauseHighlight(scripts);
                EnsureLevelSelectMouse(scripts);
                return;
            }
            // && binds tighter than ||. So this throws when the frontend matches none of the known
            // builds, or when the English table is neither the original, nor the legacy table, nor
            // a merge for some supported build. The frontend list covers the target, each
            // intermediate build, the legacy and native stages with both quit bindings, and
            // Frontend with various flags changed, each with both quit bindings.
            if (currentFrontendHash != frontendHash && currentFrontendHash != Hash(cheatPreview) &&
                    currentFrontendHash != Hash(cheatTarget) &&
                    currentFrontendHash != Hash(AllAliensPatch.LegacyCinematicVoiceVolume(cheatPreview)) &&
                    currentFrontendHash != Hash(AllAliensPatch.LegacyCinematicVoiceVolume(cheatTarget)) &&
                    currentFrontendHash != Hash(previewOptionsFrontend) &&
                    currentFrontendHash != Hash(cinematicPausePreview) &&
                    currentFrontendHash != Hash(cinematicPauseTarget) &&
                    currentFrontendHash != Hash(pausePreviewFrontend) &&
                    currentFrontendHash != Hash(pauseTargetFrontend) &&
                    currentFrontendHash != Hash(backendHighlightFrontend) &&
                    currentFrontendHash != Hash(backendHighlightTarget) &&
                    currentFrontendHash != Hash(previewNativeFrontend) &&
                    currentFrontendHash != Hash(previewSettingsFrontend) &&
                    currentFrontendHash != Hash(previewGameplayFrontend) &&
                    currentFrontendHash != Hash(previewSoundFrontend) &&
                    currentFrontendHash != Hash(previewStandardFrontend) &&
                    currentFrontendHash != Hash(previewExtrasFrontend) &&
                    currentFrontendHash != Hash(previewInputFrontend) &&
                    currentFrontendHash != Hash(previewGraphicsFrontend) &&
                    currentFrontendHash != Hash(previewAccessibilityFrontend) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend)) &&
                    currentFrontendHash != FrontendHash &&
                    currentFrontendHash != Hash(LegacyFrontend(originalFrontend)) &&
                    currentFrontendHash != Hash(NativeMenuFrontend(originalFrontend,
                        false, true, true, true, true, true, false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(RathFrontend(originalFrontend,
                        false, true, true, true, true, true, false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(LegacyFrontend(originalFrontend, true)) &&
                    currentFrontendHash != Hash(NativeMenuFrontend(originalFrontend,
                        true, true, true, true, true, true, false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(RathFrontend(originalFrontend,
                        true, true, true, true, true, true, false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, true, false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, true, true, false,
                        false, true, true, true, false)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, true, false, false,
                        true, true, true, false)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, true, true, false,
                        false, true, true, false, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, true, false, false,
                        true, true, false, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, true, true, false, false,
                        true, false, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, true, false, false,
                        true, false, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, true, true, false, false,
                        false, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, true, false, false,
                        false, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, true, true, false, true,
                        false, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, true, false, true,
                        false, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, true, true, true,
                        false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, true, true,
                        false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, true, false,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, true, false,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, true, false, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, true, false, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, true, false, true, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, true, false, true, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, true, false, false, true, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, true, false, false, true, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, true, false, false, false, true, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, true, false, false, false, true, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        false, false, true, true, true, true, true,
                        false, false, true, true, true, true)) &&
                    currentFrontendHash != Hash(Frontend(originalFrontend,
                        true, false, true, true, true, true, true,
                        false, false, true, true, true, true)) ||
                    Hash(currentEnglish) != EnglishHash &&
                    Hash(currentEnglish) != Hash(LegacyEnglish(originalEnglish)) &&
                    !IsAuthoredTranslation(originalEnglish, currentEnglish))
                throw new IOException("The game's menu files were modified by another version. Import your ISO into a new folder; your saves are preserved separately.");

            // The side scripts are handled before the main files are touched; each throws on its
            // own unknown state.
            EnsurePauseHighlight(scripts);
            EnsureLevelSelectMouse(scripts);
            // Backups are written only once, so they keep the files as they were read at the first
            // patch.
            if (!File.Exists(frontendBackup)) File.WriteAllBytes(frontendBackup, originalFrontend);
            if (!File.Exists(englishBackup)) File.WriteAllBytes(englishBackup, originalEnglish);
            string frontendTemporary = frontend + ".cosmic-new";
            string englishTemporary = english + ".cosmic-new";
            File.WriteAllBytes(frontendTemporary, nativeFrontend);
            File.WriteAllBytes(englishTemporary, mergedEnglish);
            // If either swap fails, both files are overwritten with the originals and the error is
            // rethrown, so a new frontend is never left beside an old text table.
            try
            {
                File.Replace(frontendTemporary, frontend, null);
                File.Replace(englishTemporary, english, null);
            }
            catch
            {
                File.WriteAllBytes(frontend, originalFrontend);
                File.WriteAllBytes(english, originalEnglish);
                throw;
            }
        }

        /// <summary>
        /// Each entry is a text key, its English text, and the callback the row calls. Positions
        /// matter: 0–3 resolution, 4–6 frame limit, 7–8 overlay, 9–11 display, 12–14 button icons,
        /// 15 for 120 FPS, 16–19 preset graphics levels, 20–22 scale, 23–26 anti-aliasing and 27–31
        /// filtering. The parent mapping, the RemoveRange calls, the starts array and the sub-menu
        /// row lists all assume these ranges, so inserting an entry shifts all of them.
        /// </summary>
        private static readonly string[][] VideoChoices = new string[][] {
            new string[] { "cosmic_resolution_720", "1280 X 720 (NATIVE)", "cosmic_set_720" },
            new string[] { "cosmic_resolution_1080", "1920 X 1080", "cosmic_set_1080" },
            new string[] { "cosmic_resolution_1440", "2560 X 1440", "cosmic_set_1440" },
            new string[] { "cosmic_resolution_4k", "3840 X 2160", "cosmic_set_4k" },
            new string[] { "cosmic_fps_30", "30 FPS", "cosmic_set_30" },
            new string[] { "cosmic_fps_60", "60 FPS", "cosmic_set_60" },
            new string[] { "cosmic_fps_unlimited", "UNLIMITED", "cosmic_set_unlimited" },
            new string[] { "cosmic_overlay_on_label", "ON", "cosmic_overlay_on" },
            new string[] { "cosmic_overlay_off_label", "OFF", "cosmic_overlay_off" },
            new string[] { "cosmic_windowed_label", "WINDOWED", "cosmic_windowed" },
            new string[] { "cosmic_borderless_label", "BORDERLESS FULLSCREEN", "cosmic_borderless" },
            new string[] { "cosmic_exclusive_label", "EXCLUSIVE FULLSCREEN", "cosmic_exclusive" },
            new string[] { "cosmic_icons_xbox_label", "XBOX", "cosmic_icons_xbox" },
            new string[] { "cosmic_icons_playstation_label", "PLAYSTATION", "cosmic_icons_playstation" },
            new string[] { "cosmic_icons_keyboard_label", "KEYBOARD", "cosmic_icons_keyboard" },
            new string[] { "cosmic_fps_120", "120 FPS", "cosmic_set_120" },
            new string[] { "cosmic_graphics_default_label", "ORIGINAL", "cosmic_graphics_default" },
            new string[] { "cosmic_graphics_low_label", "LOW", "cosmic_graphics_low" },
            new string[] { "cosmic_graphics_medium_label", "MEDIUM", "cosmic_graphics_medium" },
            new string[] { "cosmic_graphics_high_label", "HIGH", "cosmic_graphics_high" },
            new string[] { "cosmic_graphics_scale_original_label", "ORIGINAL", "cosmic_graphics_scale_original" },
            new string[] { "cosmic_graphics_scale_1_label", "NATIVE (1X)", "cosmic_graphics_scale_1" },
            new string[] { "cosmic_graphics_scale_2_label", "2X", "cosmic_graphics_scale_2" },
            new string[] { "cosmic_graphics_aa_original_label", "ORIGINAL", "cosmic_graphics_aa_original" },
            new string[] { "cosmic_graphics_aa_off_label", "OFF", "cosmic_graphics_aa_off" },
            new string[] { "cosmic_graphics_aa_fxaa_label", "FXAA", "cosmic_graphics_aa_fxaa" },
            new string[] { "cosmic_graphics_aa_extreme_label", "FXAA EXTREME", "cosmic_graphics_aa_extreme" },
            new string[] { "cosmic_graphics_filter_original_label", "ORIGINAL", "cosmic_graphics_filter_original" },
            new string[] { "cosmic_graphics_filter_2_label", "2X", "cosmic_graphics_filter_2" },
            new string[] { "cosmic_graphics_filter_4_label", "4X", "cosmic_graphics_filter_4" },
            new string[] { "cosmic_graphics_filter_8_label", "8X", "cosmic_graphics_filter_8" },
            new string[] { "cosmic_graphics_filter_16_label", "16X", "cosmic_graphics_filter_16" }
        };
    }
}
