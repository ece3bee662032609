/*
 * Rewrites big-endian record-based script files: it parses a file into records, changes their word
 * code, and packs them back into the same layout. Most edits go through Relocate, which splices
 * Injection word lists in at token boundaries and fixes every branch target to the new word
 * positions. Callers build Injection objects from literal words and name CRCs, then hand them to
 * Relocate or turn them straight into the whole code of a record. Transform and Ensure apply the
 * form-script edits to three game files, checking each stock file's SHA-256 hash first. The other
 * public and internal entry points each patch one other script for menus, previews, mouse input
 * and presence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace CosmicRecompi {
static class AllAliensPatch {
  /// <summary>
  /// The words CompactPauseAnchor and CompactPausePitch are written by both AlignPauseHighlight and
  /// AlignPauseMenu, so the highlight and the option layout that those two functions patch stay in
  /// step.
  /// </summary>
  const uint CompactPauseAnchor = 1057751040;
  const uint CompactPausePitch = 1032268546;
  /// <summary>
  /// The CRC of a lowercase name. PreserveCheatBackdropOnRefresh writes it into one script and
  /// GuardCheatBackdropCleanup tests it in another, so both must use this same value.
  /// </summary>
  static readonly uint KeepCheatBackdrop = Crc("CosmicKeepCheatBackdrop");
  /// <summary>
  /// StockGameplayNames is parallel to StockGameplayFields: index k pairs the native name suffix
  /// with the stock field word for that setting.
  /// </summary>
  static readonly string[] StockGameplayNames = { "pitch", "yaw", "vibration" };
  static readonly uint[] StockGameplayFields = {
    2301205961u, 1344807896u, 3216066249u
  };

  /// <summary>
  /// One script record. Code always holds a whole number of 4-byte words, and Pack writes its
  /// length as Code.Length / 4.
  /// </summary>
  class Record { public uint Id, Args; public byte[] Code; }
  /// <summary>
  /// Position is the index in Injection.Words of the word to patch, and Shift is where the target
  /// goes in that word. Local targets are offsets from the injection's first word. Other targets
  /// are word indexes in the code being relocated.
  /// </summary>
  class Fixup { public int Position, Target, Shift; public bool Local; }
  /// <summary>
  /// Holds words to splice into a script and the branch words whose targets are filled in later.
  /// Relocate resolves the fixups, or a caller resolves them by hand when the injection becomes a
  /// whole record.
  /// </summary>
  class Injection {
    public List<uint> Words = new List<uint>();
    public List<Fixup> Fixups = new List<Fixup>();
    public void Add(params uint[] words) { Words.AddRange(words); }
    /// <summary>
    /// Writes a branch word with opcode 31 and the tested register in bits 8-15. Its target is
    /// OR-ed in at bit 16, so the placeholder target bits must stay zero until they are resolved.
    /// </summary>
    public void Branch(int reg, int target, bool local = false) {
      Fixups.Add(new Fixup { Position = Words.Count, Target = target, Shift = 16, Local = local });
      Words.Add((uint)((reg << 8) | 31));
    }
    /// <summary>
    /// Writes a jump word with opcode 29 (0x1D). Its target is OR-ed in at bit 8, the same shift
    /// that Relocate uses for original 0x1D words.
    /// </summary>
    public void Jump(int target, bool local = false) {
      Fixups.Add(new Fixup { Position = Words.Count, Target = target, Shift = 8, Local = local });
      Words.Add(29);
    }
  }
  /// <summary>
  /// Reads a big-endian word. Any read that would run past the array throws InvalidDataException,
  /// so every layout probe in this file fails cleanly on short code.
  /// </summary>
  static uint Read(byte[] b, int p) {
    if (p < 0 || p > b.Length - 4) throw new InvalidDataException("Truncated All Aliens script.");
    return ((uint)b[p] << 24) | ((uint)b[p+1] << 16) | ((uint)b[p+2] << 8) | b[p+3];
  }
  /// <summary>
  /// Computes the reflected CRC-32 (polynomial 0xEDB88320) of the lowercased ASCII name. Names that
  /// differ only in case give the same id, and record ids and name words in the scripts are
  /// compared against these values.
  /// </summary>
  static uint Crc(string name) {
    uint c = uint.MaxValue;
    foreach (byte x in Encoding.ASCII.GetBytes(name.ToLowerInvariant())) {
      c ^= x;
      for (int i = 0; i < 8; i++) c = (c >> 1) ^ ((c & 1) != 0 ? 0xEDB88320 : 0);
    }
    return c ^ uint.MaxValue;
  }
  /// <summary>
  /// Returns the SHA-256 of the bytes as lowercase hex with no separators. This matches the form of
  /// the literal hashes in Ensure.
  /// </summary>
  static string Hash(byte[] b) {
    using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
  }
  /// <summary>
  /// Writes the most significant byte first, to match Read.
  /// </summary>
  static void Word(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
  static byte[] Bytes(IEnumerable<uint> words) { using (var m = new MemoryStream()) { foreach (uint w in words) Word(m, w); return m.ToArray(); } }
  /// <summary>
  /// The layout is a signature word, a record count, and then for each record its id, args, code
  /// length in words and the code bytes. A repeated id is rejected unless preserveDuplicateIds is
  /// set.
  /// </summary>
  static List<Record> Parse(byte[] b, bool preserveDuplicateIds = false) {
    if (Read(b, 0) != 0x1BADBABE) throw new InvalidDataException("Invalid script signature.");
    // The count is capped at 4096 before the loop runs, so a corrupt header cannot drive a huge
    // loop.
    var rows = new List<Record>(); int p = 8; uint n = Read(b, 4); if (n > 4096) throw new InvalidDataException("Unexpected script record count.");
    var ids = new HashSet<uint>();
    for (int i = 0; i < (int)n; i++) {
      var r = new Record { Id = Read(b, p), Args = Read(b, p+4) };
      // The length field counts words. The checked multiply turns an oversized length into an
      // exception and never a negative length.
      int len = checked((int)Read(b, p+8) * 4); p += 12;
      // The length is checked against the bytes left before any copy. HashSet.Add returns false
      // for a repeated id, which is an error only when duplicates are not preserved.
      if (len > b.Length - p || !ids.Add(r.Id) && !preserveDuplicateIds) throw new InvalidDataException("Invalid script record.");
      r.Code = new byte[len]; Buffer.BlockCopy(b, p, r.Code, 0, len); p += len;
      rows.Add(r);
    }
    // The records must use up the buffer exactly, so trailing data is not lost silently on Pack.
    if (p != b.Length) throw new InvalidDataException("Trailing script bytes.");
    return rows;
  }
  /// <summary>
  /// The inverse of Parse. Records keep their list order, and records appended by callers are
  /// written at the end.
  /// </summary>
  static byte[] Pack(List<Record> rows) {
    using (var m = new MemoryStream()) {
      Word(m, 0x1BADBABE); Word(m, (uint)rows.Count);
      foreach (var r in rows) { Word(m, r.Id); Word(m, r.Args); Word(m, (uint)(r.Code.Length / 4)); m.Write(r.Code, 0, r.Code.Length); }
      return m.ToArray();
    }
  }
  /// <summary>
  /// Returns the word index at which each instruction token starts. Relocate uses these as the only
  /// legal insertion points and branch targets.
  /// </summary>
  static List<int> Tokens(byte[] b) {
    var result = new List<int>(); int p = 0;
    while (p < b.Length) {
      result.Add(p / 4);
      uint opcode = Read(b, p) & 0xff;
      int size;
      switch (opcode) {
        // These opcodes take one extra operand word, so each of these tokens is 8 bytes.
        case 0x03: case 0x05: case 0x07: case 0x08: case 0x17: case 0x19: case 0x20: size = 8; break;
        // Opcode 4 carries a NUL-terminated byte string after its opcode word, padded up to a
        // multiple of 4 bytes.
        case 0x04: {
          int zero = Array.IndexOf(b, (byte)0, p + 4);
          if (zero < 0) throw new InvalidDataException("Unterminated script literal.");
          // Example: with p = 0 and the NUL at byte 9, the size is ((10 - 0 + 3) / 4) * 4 = 12
          // bytes, so the token is 3 words.
          size = (((zero + 1) - p + 3) / 4) * 4;
          break;
        }
        default:
          // Any opcode outside 0x01-0x22 stops tokenizing, so unknown code is never spliced
          // blindly.
          if (opcode < 0x01 || opcode > 0x22) throw new InvalidDataException("Unexpected script opcode.");
          size = 4;
          break;
      }
      // A token that runs past the end of the code is rejected, not cut short.
      p = checked(p + size);
      if (p > b.Length) throw new InvalidDataException("Truncated script token.");
    }
    return result;
  }
  /// <summary>
  /// Builds one four-word sequence for each name, carrying that name's CRC. With several names the
  /// sequences follow in argument order.
  /// </summary>
  static Injection Hook(params string[] names) { var s = new Injection(); foreach (string n in names) s.Add(0x1B07, Crc(n), 0x281B20, 3); return s; }
  /// <summary>
  /// Overwrites a word in place only if it still holds the expected stock value. Indexes are taken
  /// before any Relocate, so callers must replace words before they splice.
  /// </summary>
  static void ReplaceWord(byte[] code, int index, uint expected, uint value) {
    if (Read(code, index * 4) != expected) throw new InvalidDataException("Unexpected R3 roster script.");
    Buffer.BlockCopy(Bytes(new[] { value }), 0, code, index * 4, 4);
  }
  /// <summary>
  /// Packs indexRegister into bits 8-15 of the third word and puts resultRegister in its own last
  /// word, next to the CosmicRosterUnlocked name CRC.
  /// </summary>
  static Injection RosterUnlockCheck(int indexRegister, int resultRegister) {
    Injection s = new Injection();
    s.Add(0x2907, Crc("CosmicRosterUnlocked"), (uint)(0x2A0000 | (indexRegister << 8) | 6), 0x012A2920, (uint)resultRegister);
    return s;
  }
  /// <summary>
  /// Appends a compare on formRegister and then a local branch on register 43 over body. The target
  /// is worked out before the branch word is added.
  /// </summary>
  static void IfFourArms(Injection code, int formRegister, params uint[] body) {
    code.Add(0x2A03, 0x41980000, (uint)(0x2B2A0000 | (formRegister << 8) | 16));
    // Example: with 10 words already present and a 2-word body, the branch sits at 10, the body at
    // 11-12, and the target 10 + 1 + 2 = 13 is the first word after the body.
    code.Branch(43, code.Words.Count + 1 + body.Length, true);
    code.Add(body);
  }
  /// <summary>
  /// Uses IfFourArms to guard a two-word body that writes register into bits 8-15 of its first
  /// word.
  /// </summary>
  static Injection UpgradeWheelOrdinal(int register) {
    Injection s = new Injection();
    IfFourArms(s, register, (uint)((register << 8) | 3), 0x41400000);
    return s;
  }
  /// <summary>
  /// Returns seven words. The last word is built with resultRegister in the top byte and opcode 24
  /// in the low byte.
  /// </summary>
  static uint[] ReadFourArmsUnlock(int resultRegister) {
    uint[] words = {
      0x2A07, 0x5976F1DA, 0x2B2A17, 0x010B1E17,
      0x2A03, 0x41980000, 0
    };
    // Example: resultRegister 10 gives (10 << 24) | 0x2A0000 | 0x2B00 | 24 = 0x0A2A2B18.
    words[6] = (uint)((resultRegister << 24) | 0x2A0000 | 0x2B00 | 24);
    return words;
  }
  /// <summary>
  /// Tests the cosmic_albedo_hud_enabled name and then branches on register 45 over three trailing
  /// words.
  /// </summary>
  static Injection AlbedoUpgradeText() {
    Injection s = new Injection();
    s.Add(0x2907, Crc("overlay"), 0x2A2917,
      Crc("cosmic_albedo_hud_enabled"), 0x01292A20, 43,
      0x2C03, 0x3F800000, 0x2D2C2B10);
    // The branch is word 9 and three words follow it, so local target 13 is the end of this
    // injection and the branch skips them.
    s.Branch(45, 13, true);
    s.Add(0x2E2206, 0x222306, 0x232E06);
    return s;
  }
  /// <summary>
  /// Rebuilds the code with each injection placed before the token at its key. Original branches
  /// are remapped, injection fixups are resolved, and every branch in the result is checked.
  /// </summary>
  static byte[] Relocate(byte[] code, Dictionary<int, Injection> insertions) {
    var tokens = Tokens(code);
    // The end index is added as well, so an insertion or a branch may point just past the last
    // token.
    var original = new HashSet<int>(tokens); original.Add(code.Length / 4);
    foreach (int at in insertions.Keys) if (!original.Contains(at)) throw new InvalidDataException("Hook inside script token.");
    // Maps an original word index to its new index by adding the sizes of insertions with a
    // smaller key. Example: a 5-word insertion at 10 leaves index(10) = 10, which is where the
    // injection now starts, so original branches to 10 run the injected words first and index(12)
    // = 17.
    Func<int,int> index = p => { int result = p; foreach (var x in insertions) if (x.Key < p) result += x.Value.Words.Count; return result; };
    var words = new List<uint>();
    for (int i = 0; i < tokens.Count; i++) {
      int start = tokens[i], end = i + 1 < tokens.Count ? tokens[i+1] : code.Length / 4;
      Injection inj;
      if (insertions.TryGetValue(start, out inj)) {
        // baseAt is where this injection begins in the output. Local fixups add it, and other
        // fixups go through index() as original word indexes.
        uint[] copy = inj.Words.ToArray(); int baseAt = words.Count;
        foreach (Fixup f in inj.Fixups) copy[f.Position] |= (uint)((f.Local ? baseAt + f.Target : index(f.Target)) << f.Shift);
        words.AddRange(copy);
      }
      uint first = Read(code, start * 4), op = first & 0xff;
      // Original jumps (0x1D) keep their target from bit 8 and branches (0x1E, 0x1F) keep theirs
      // from bit 16. A target that is not a token start or the end is rejected, because remapping
      // it would be meaningless.
      if (op == 0x1D || op == 0x1E || op == 0x1F) {
        int shift = op == 0x1D ? 8 : 16, old = (int)(first >> shift);
        if (!original.Contains(old)) throw new InvalidDataException("Invalid original branch.");
        first = (first & ((1u << shift) - 1)) | (uint)(index(old) << shift);
      }
      words.Add(first);
      for (int j = start + 1; j < end; j++) words.Add(Read(code, j * 4));
    }
    byte[] result = Bytes(words);
    // The output is tokenized again, and each branch, injected ones included, must land on a token
    // start or the end of the new code.
    var relocated = new HashSet<int>(Tokens(result)); relocated.Add(result.Length / 4);
    foreach (int start in Tokens(result)) {
      uint first = Read(result, start * 4), opcode = first & 0xff;
      if ((opcode == 0x1D || opcode == 0x1E || opcode == 0x1F) && !relocated.Contains((int)(first >> (opcode == 0x1D ? 8 : 16)))) throw new InvalidDataException("Invalid relocated branch.");
    }
    return result;
  }
  /// <summary>
  /// A branch on register 32 goes to word 7, where six words name CosmicEmptyAlienIcon and are
  /// followed by a jump to original word nextIteration. The fall-through jump at word 6 goes to the
  /// end of the guard, so the original token runs.
  /// </summary>
  static Injection EmptySlotGuard(int nextIteration) {
    var s = new Injection();
    s.Add(0x2D07, Crc("gFormHotKey"), 0x1F1D2D18, 0x201F17, Crc("formID"));
    s.Branch(32, 7, true);
    // The target 15 is a placeholder. Fixups[1] is this jump, and it is set below to the final
    // word count, 14.
    s.Jump(15, true);
    s.Add(0x281806, 0x291D06, 0x1B07, Crc("CosmicEmptyAlienIcon"), 0x02281B20, 31);
    s.Jump(nextIteration, false);
    s.Fixups[1].Target = s.Words.Count;
    return s;
  }
  /// <summary>
  /// Patches the frontend script. Each patched stock routine must appear exactly once, except the
  /// pause hook, and a CosmicToggleAllAliens record is appended.
  /// </summary>
  public static byte[] Frontend(byte[] original) {
    var rows = Parse(original); int added = 0;
    foreach (var row in rows) if (row.Id == Crc("GameplayMenu_Enter")) {
      // 964 bytes is 241 words. The size check keeps token 96 at the expected place in the menu.
      if (row.Code.Length != 964) throw new InvalidDataException("Unexpected Gameplay menu.");
      var menu = new Injection();
      menu.Add(0x0807, 0x0FC54DF4, 0x0905, Crc("cosmic_wipe_label"), 0x0A01,
        0x0B07, Crc("CosmicWipeProgress"), 0x0C01,
        0x0207, Crc("Menu_AddOption"), 0x05080220, 3);
      row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 96, menu } });
      added++;
    }
    // added counts matching rows, so a missing or repeated menu record fails before the input
    // handler is touched.
    if (added != 1) throw new InvalidDataException("Gameplay menu missing.");
    // The pause hook is put at word 0 of every matching row. No count is enforced here.
    foreach (var row in rows) if (row.Id == Crc("pausemenu_enter")) row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, Hook("CosmicAlienRestore") } });

    added = 0;
    foreach (var row in rows) if (row.Id == 0x3B77A27E) {
      if (row.Args != 2 || row.Code.Length != 424) throw new InvalidDataException("Unexpected Gameplay input handler.");
      var inputGuard = new Injection();
      inputGuard.Add(0x1E0017, 0x74A09B28, 0x1F03, 0x40400000, 0x201F1E10);
      // Both branches target local word 11, which is the length of this injection, so each one
      // skips to the original handler code.
      inputGuard.Branch(32, 11, true);
      inputGuard.Add(0x220117, 0xE585980F);
      inputGuard.Branch(34, 11, true);
      inputGuard.Add(0x2102, 0x2122);
      row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, inputGuard } });
      added++;
    }
    if (added != 1) throw new InvalidDataException("Gameplay input handler missing.");

    // The new record has Args 1 and nine words that refer to the cosmic_toggle_all_aliens name.
    var c = new Record { Id = Crc("CosmicToggleAllAliens"), Args = 1 };
    c.Code = Bytes(new uint[] { 0x507, Crc("overlay"), 0x207, Crc("overlay"), 0x217, Crc("cosmic_toggle_all_aliens"), 0x01050020, 1, 0x21 });
    rows.Add(c);
    return Pack(rows);
  }
  /// <summary>
  /// Builds the settings preview. The Gameplay menu code comes from the stock file plus new option
  /// blocks, and the preview's input and sound records are patched in place.
  /// </summary>
  internal static byte[] SettingsPreview(byte[] original, byte[] preview) {
    var source = Parse(original); var rows = Parse(preview);
    Record stock = source.Find(r => r.Id == Crc("GameplayMenu_Enter"));
    Record menu = rows.Find(r => r.Id == Crc("GameplayMenu_Enter"));
    Record input = rows.Find(r => r.Id == 0x3B77A27E);
    Record sound = rows.Find(r => r.Id == Crc("SoundMenu_Enter"));
    // Every word checked here is read at a fixed byte offset that a later step depends on. A
    // missing record or a changed layout throws before anything is written.
    if (stock == null || menu == null || input == null || sound == null || stock.Code.Length != 964 ||
        Read(stock.Code, 492) != 0x507 || Read(stock.Code, 496) != 2012619864u ||
        Read(input.Code, 0) != 0x1E0017 || Read(input.Code, 12) != 0x40400000 ||
        Read(sound.Code, 0) != 0x803 || Read(sound.Code, 4) != 0x3F000000)
      throw new InvalidDataException("Unexpected original settings layout.");
    var options = new Injection();
    string[][] toggles = {
      new[] { "cosmic_all_aliens_label", "cosmic_all_aliens_enabled", "CosmicToggleAllAliens" },
      new[] { "cosmic_hero_label", "cosmic_hero_enabled", "CosmicToggleHeroTime" },
      new[] { "cosmic_albedo_hud_label", "cosmic_albedo_hud_enabled", "CosmicToggleAlbedoHud" }
    };
    // Each toggle adds one 24-word block. Only its label, enabled-flag and callback CRCs differ
    // between blocks.
    foreach (string[] t in toggles)
      options.Add(2055u, 264588788u, 2309u, Crc(t[0]), 7431u, Crc("overlay"), 2628870u, 1973527u,
        Crc(t[1]), 19406368u, 1u, 515u, 1065353216u, 167903504u, 2823u, Crc(t[2]),
        2623494u, 2689286u, 2755078u, 2820870u, 7687u, 2797825211u, 69738016u, 3u);
    options.Add(2055u, 264588788u, 2309u, Crc("cosmic_wipe_label"), 2561u, 2823u, Crc("CosmicWipeProgress"),
      3073u, 519u, Crc("Menu_AddOption"), 84410912u, 3u);
    // The relocation starts from the stock record and not the preview's, and the result replaces
    // the preview menu's code.
    menu.Code = Relocate(stock.Code, new Dictionary<int, Injection> { { 123, options } });
    // Byte 48 is word 12, before the insertion at 123, so relocation did not move it and this
    // fixed offset is still valid.
    Buffer.BlockCopy(Bytes(new uint[] { 1059481190u }), 0, menu.Code, 48, 4);
    var confirm = new Injection();
    confirm.Add(2031639u, 2418494140u, 8195u, 1065353216u, 522198795u);
    // The confirm words go before token 4 of the preview's input handler.
    input.Code = Relocate(input.Code, new Dictionary<int, Injection> { { 4, confirm } });
    // Overwrites the second word of SoundMenu_Enter, the word checked against 0x3F000000 above.
    Buffer.BlockCopy(Bytes(new uint[] { 1055286886u }), 0, sound.Code, 4, 4);
    return Pack(rows);
  }
  /// <summary>
  /// Replaces the Gameplay menu entry with generated code and adds a CosmicGameplayTick record and
  /// a vibration callback record. legacy picks among variant word sequences (0, 1, 2 and 4 are
  /// tested here).
  /// </summary>
  internal static byte[] StyledGameplayPreview(byte[] original, byte[] preview, int legacy = 0) {
    var source = Parse(original); var rows = Parse(preview);
    Record stock = source.Find(r => r.Id == Crc("GameplayMenu_Enter"));
    Record menu = rows.Find(r => r.Id == Crc("GameplayMenu_Enter"));
    Record video = rows.Find(r => r.Id == Crc("CosmicVideoOptions"));
    Record init = source.Find(r => r.Id == 2694229251u);
    if (stock == null || stock.Code.Length != 964 || menu == null || video == null || Read(video.Code, 28) != 1 ||
        init == null || init.Code.Length != 164 || Read(init.Code, 88) != 66818u)
      throw new InvalidDataException("Unexpected Gameplay preview callbacks.");
    // StockGameplayNames, begins, ends, StockGameplayFields and callbacks are parallel arrays
    // indexed by k. begins/ends are word ranges in the stock menu code.
    int[] begins = { 58, 79, 108 };
    int[] ends = { 68, 89, 116 };
    uint[] callbacks = { 951709u, 297873373u, Crc("CosmicPreviewVibration") };
    // With legacy 1 the begin-tick native is left out and the video option words move from the
    // tick into the entry code.
    bool deferred = legacy == 1;
    var tick = new Injection();
    if (!deferred) PreviewNative(tick, "cosmic_gameplay_begin_tick", 0);
    for (int k = 0; k < StockGameplayNames.Length; k++) {
      PreviewNative(tick, "cosmic_gameplay_" + StockGameplayNames[k] + "_value", 2, legacy);
      tick.Add(1027u, 3212836864u, 50594321u);
      // The skip branch's fixup index is saved so that its target can be set once the block's
      // length is known.
      int skip = tick.Fixups.Count;
      tick.Branch(3, 0, true);
      // && binds tighter than ||, so this is legacy 0, or legacy 4 with only the vibration entry
      // (k == 2).
      if (legacy == 0 || legacy == 4 && k == 2) tick.Add(1027u, 1065353216u, 134480400u);
      else tick.Add(524806u);
      tick.Add(519u, callbacks[k], 17302048u, 1u);
      // Legacy 0 passes the stock field word, which makes PreviewCapture read a preference. Other
      // modes pass 0 and copy stock words begins[k]..ends[k]-1.
      PreviewCapture(tick, stock.Code, begins[k], ends[k], StockGameplayNames[k], legacy == 0 ? StockGameplayFields[k] : 0, legacy == 4 && k == 2);
      // Points the skip branch past this setting's whole block.
      tick.Fixups[skip].Target = tick.Words.Count;
    }
    PreviewNative(tick, "cosmic_gameplay_finish", 2, legacy);
    tick.Add(1027u, 1065353216u, 50594320u);
    int open = tick.Fixups.Count;
    tick.Branch(3, 0, true);
    PreviewNative(tick, "popfunction", 0);
    if (!deferred)
      for (int k = 8; k < video.Code.Length / 4 - 1; k++) tick.Add(Read(video.Code, k * 4));
    tick.Fixups[open].Target = tick.Words.Count;
    tick.Add(33);
    // The tick becomes a whole record, so local targets are already word indexes from 0 and are
    // OR-ed in here without Relocate.
    foreach (Fixup f in tick.Fixups) tick.Words[f.Position] |= (uint)(f.Target << f.Shift);

    // The entry code captures each setting's current state once before opening, and then registers
    // CosmicGameplayTick through the pushfunction name.
    var enter = new Injection();
    for (int k = 0; k < StockGameplayNames.Length; k++)
      PreviewCapture(enter, stock.Code, begins[k], ends[k], StockGameplayNames[k], legacy == 0 ? StockGameplayFields[k] : 0, legacy == 4 && k == 2);
    foreach (Fixup f in enter.Fixups) enter.Words[f.Position] |= (uint)(f.Target << f.Shift);
    PreviewNative(enter, "cosmic_gameplay_open", 0);
    if (deferred)
      for (int k = 8; k < video.Code.Length / 4 - 1; k++) enter.Add(Read(video.Code, k * 4));
    enter.Add(1287u, Crc("overlay"), 1543u, Crc("CosmicGameplayTick"), 519u, Crc("overlay"), 535u,
      Crc("pushfunction"), 33882144u, 1u, 33u);
    // The preview menu's code is replaced outright, not relocated.
    menu.Code = Bytes(enter.Words);
    rows.Add(new Record { Id = Crc("CosmicGameplayTick"), Args = 2, Code = Bytes(tick.Words) });
    var vibration = new List<uint>();
    // Copies the first 22 of init's 41 words, adds 33, and registers the result under the
    // CosmicPreviewVibration CRC.
    for (int k = 0; k < 22; k++) vibration.Add(Read(init.Code, k * 4));
    vibration.Add(33);
    rows.Add(new Record { Id = callbacks[2], Args = 1, Code = Bytes(vibration) });
    return Pack(rows);
  }
  /// <summary>
  /// Emits 8 words that name a native by CRC. Example: with result 2 and legacy 0 the fifth word is
  /// 0x20000 | 535 = 131607 and the last word is 2. With result 0 the seventh word drops by 512 and
  /// the last word is 1. Legacy 2 clears the result bits in the fifth word.
  /// </summary>
  static void PreviewNative(Injection script, string name, uint result, int legacy = 0) {
    script.Add(1287u, Crc("overlay"), 519u, Crc("overlay"), (legacy == 2 ? 0u : result << 16) | 535u, Crc(name),
      (uint)(17105440 - (result == 0 ? 512 : 0)), legacy == 1 || result == 0 ? 1u : result);
  }
  /// <summary>
  /// Emits a state read and then calls the _on or _off native for name. Both fixups are local, so
  /// script can already hold other words.
  /// </summary>
  static void PreviewCapture(Injection script, byte[] source, int begin, int end, string name, uint preference, bool legacyVibration) {
    // With a nonzero preference, four words read that stored preference. Otherwise the stock words
    // from begin to end - 1 are copied as they are.
    if (preference != 0) script.Add(1287u, 3846545605u, 132375u, preference);
    else for (int i = begin; i < end; i++) script.Add(Read(source, i * 4));
    if (preference != 0 || legacyVibration) script.Add(66562u, 50594320u);
    else script.Add(1027u, 1065353216u, 50594320u);
    // off goes past the _on call and its trailing jump. done goes past the _off call.
    int off = script.Fixups.Count;
    script.Branch(3, 0, true);
    PreviewNative(script, "cosmic_gameplay_" + name + "_on", 0);
    int done = script.Fixups.Count;
    script.Jump(0, true);
    script.Fixups[off].Target = script.Words.Count;
    PreviewNative(script, "cosmic_gameplay_" + name + "_off", 0);
    script.Fixups[done].Target = script.Words.Count;
  }
  /// <summary>
  /// Has the same tick and entry structure as the Gameplay preview for music, sfx and voice. The
  /// preview's menu entry is replaced, and CosmicSoundTick is appended.
  /// </summary>
  internal static byte[] StyledSoundPreview(byte[] preview, bool previous = false) {
    var rows = Parse(preview);
    Record menu = rows.Find(r => r.Id == Crc("SoundMenu_Enter"));
    Record video = rows.Find(r => r.Id == Crc("CosmicVideoOptions"));
    if (menu == null || menu.Code.Length != 752 || video == null || Read(video.Code, 28) != 1)
      throw new InvalidDataException("Unexpected Sound preview callbacks.");
    string[] names = { "music", "sfx", "voice" };
    uint[] preferences = { 1068105767u, 756478446u, 534732608u };
    uint[] callbacks = { 2749065702u, 3455731960u, 623875034u };
    var enter = new Injection();
    var tick = new Injection();
    PreviewNative(tick, "cosmic_sound_begin_tick", 0);
    for (int k = 0; k < names.Length; k++) {
      string read = "cosmic_sound_" + names[k] + "_read";
      // The same capture goes into the entry code and into the change branch of the tick, so the
      // read native runs on open and after each change.
      SoundPreviewCapture(enter, preferences[k], read, previous);
      PreviewNative(tick, "cosmic_sound_" + names[k] + "_value", 2);
      tick.Add(1027u, 3212836864u, 50594321u);
      int skip = tick.Fixups.Count;
      tick.Branch(3, 0, true);
      tick.Add(524806u, 519u, callbacks[k], 17302048u, 1u);
      SoundPreviewCapture(tick, preferences[k], read, previous);
      tick.Fixups[skip].Target = tick.Words.Count;
    }
    PreviewNative(tick, "cosmic_sound_finish", 2);
    tick.Add(1027u, 1065353216u, 50594320u);
    int open = tick.Fixups.Count;
    tick.Branch(3, 0, true);
    PreviewNative(tick, "popfunction", 0);
    // Copies video words 8 up to the next-to-last word into the open branch, as in the Gameplay
    // tick.
    for (int k = 8; k < video.Code.Length / 4 - 1; k++) tick.Add(Read(video.Code, k * 4));
    tick.Fixups[open].Target = tick.Words.Count;
    tick.Add(33);
    // The tick becomes a whole record, so its local targets are resolved here without Relocate.
    foreach (Fixup f in tick.Fixups) tick.Words[f.Position] |= (uint)(f.Target << f.Shift);
    PreviewNative(enter, "cosmic_sound_open", 0);
    enter.Add(1287u, Crc("overlay"), 1543u, Crc("CosmicSoundTick"), 519u, Crc("overlay"), 535u,
      Crc("pushfunction"), 33882144u, 1u, 33u);
    menu.Code = Bytes(enter.Words);
    rows.Add(new Record { Id = Crc("CosmicSoundTick"), Args = 2, Code = Bytes(tick.Words) });
    return Pack(rows);
  }
  /// <summary>
  /// For each of three handlers, finds the token that loads a given constant, checks that the word
  /// two after it has opcode 32, and inserts a sequence reusing that word's registers after the
  /// four-word sequence.
  /// </summary>
  internal static byte[] LegacyCinematicVoiceVolume(byte[] frontend) {
    var rows = Parse(frontend);
    uint[] ids = { 2280046322u, 623875034u, 2647345725u };
    foreach (uint id in ids) {
      Record row = rows.Find(r => r.Id == id);
      if (row == null) throw new InvalidDataException("Missing voice volume handler.");
      // List<int>.Find returns 0 when no token matches, and the next check treats 0 as not found.
      int at = Tokens(row.Code).Find(i => (Read(row.Code, i * 4) & 0xff) == 23 && Read(row.Code, (i + 1) * 4) == 2285374076u);
      if (at == 0 || (Read(row.Code, (at + 2) * 4) & 0xff) != 32)
        throw new InvalidDataException("Unexpected voice volume call.");
      uint call = Read(row.Code, (at + 2) * 4);
      // Example: a call word 0x00050320 gives result 5 and frame 3, and the injected words use
      // register 6 (result + 1) next to them.
      uint result = call >> 16 & 0xff, frame = call >> 8 & 0xff;
      var s = new Injection();
      s.Add(frame << 8 | 7, 3846545605u, (result + 1) << 16 | frame << 8 | 23, 534732608u,
        result << 8 | 7, Crc("overlay"), frame << 8 | 7, Crc("overlay"), frame << 8 | 23,
        Crc("cosmic_sound_voice_read"), 0x2000020u | result << 16 | frame << 8, Read(row.Code, (at + 3) * 4));
      // at + 4 is the word right after the call sequence and its operand word, which the injection
      // copies as its last word.
      row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { at + 4, s } });
    }
    return Pack(rows);
  }
  /// <summary>
  /// The previous flag changes only the seventh word, 535 or 1303.
  /// </summary>
  static void SoundPreviewCapture(Injection script, uint preference, string callback, bool previous) {
    script.Add(1287u, 3846545605u, 394519u, preference, 1287u, Crc("overlay"), previous ? 535u : 1303u,
      Crc(callback), 33882144u, 1u);
  }
  /// <summary>
  /// Appends hub-opening code to the Options entry and adds CosmicOptionsHubTick, which polls a
  /// choice and opens one of five targets.
  /// </summary>
  internal static byte[] StyledOptionsHub(byte[] preview) {
    var rows = Parse(preview);
    Record entry = rows.Find(r => r.Id == 3034272404u);
    // The entry must end with word 33, because the injection is placed just before that final
    // word.
    if (entry == null || entry.Args != 1 || Read(entry.Code, entry.Code.Length - 4) != 33)
      throw new InvalidDataException("Unexpected Options entry.");
    var open = new Injection();
    open.Add(775u, 1454727011u);
    // Fixups[0] is this branch. It later points at the plain open native, so the credits call and
    // its jump are skipped.
    open.Branch(3, 0, true);
    PreviewNative(open, "cosmic_options_open_credits", 0);
    open.Jump(0, true);
    // Fixups[1] is the jump after the credits call. It is set past the plain open call, so just
    // one of the two natives runs.
    open.Fixups[0].Target = open.Words.Count;
    PreviewNative(open, "cosmic_options_open", 0);
    open.Fixups[1].Target = open.Words.Count;
    open.Add(1287u, Crc("overlay"), 1543u, Crc("CosmicOptionsHubTick"), 519u, Crc("overlay"), 535u,
      Crc("pushfunction"), 33882144u, 1u);
    // The insertion key is the index of the final word, so the new code runs before that last
    // token.
    entry.Code = Relocate(entry.Code, new Dictionary<int, Injection> { { entry.Code.Length / 4 - 1, open } });
    uint[] targets = { Crc("GameplayMenu_Enter"), Crc("SoundMenu_Enter"), Crc("CosmicVideoOptions"), 1461863847u, Crc("MenuStack_Pop") };
    var tick = new Injection();
    PreviewNative(tick, "cosmic_options_poll", 2);
    for (int i = 0; i < targets.Length; i++) {
      // Compares the polled value with the float bit pattern of i + 1, which is 1 to 5 for the
      // five targets.
      tick.Add(1027u, FloatWord(i + 1), 50594320u);
      int next = tick.Fixups.Count;
      tick.Branch(3, 0, true);
      // The last two targets (indexes 3 and 4) pop the tick function first.
      if (i >= 3) PreviewNative(tick, "popfunction", 0);
      // The first four targets are shown through Menu_Show. The fifth, MenuStack_Pop, only gets
      // the shorter sequence.
      if (i < 4) tick.Add(1287u, 2249257774u, 1538u, 519u, Crc("Menu_Show"), 33882656u, 1u, 66818u, 519u, targets[i], 17105440u, 1u);
      else tick.Add(519u, targets[i], 328224u, 1u);
      tick.Add(33);
      // Each block ends with its own 33, and its branch skips to the next block when the value
      // does not match.
      tick.Fixups[next].Target = tick.Words.Count;
    }
    tick.Add(33);
    foreach (Fixup f in tick.Fixups) tick.Words[f.Position] |= (uint)(f.Target << f.Shift);
    rows.Add(new Record { Id = Crc("CosmicOptionsHubTick"), Args = 2, Code = Bytes(tick.Words) });
    return Pack(rows);
  }
  /// <summary>
  /// Sets the KeepCheatBackdrop word before a given point in CheatEntered and clears it four words
  /// later, while the refresh runs.
  /// </summary>
  internal static byte[] PreserveCheatBackdropOnRefresh(byte[] frontend) {
    var rows = Parse(frontend);
    Record row = rows.Find(r => r.Id == Crc("CheatEntered"));
    // 2812 bytes is 703 words. The probes are words 693, 695 and 699, around insertion points 694
    // and 698.
    if (row == null || row.Code.Length != 2812 || Read(row.Code, 2772) != 46011423u ||
        Read(row.Code, 2780) != Crc("MenuStack_Pop") || Read(row.Code, 2796) != Crc("MainMenuText_Enter"))
      throw new InvalidDataException("Unexpected title cheat refresh.");
    var keep = new Injection();
    keep.Add(5891u, 1065353216u, 5896u, KeepCheatBackdrop);
    var clear = new Injection();
    clear.Add(5889u, 5896u, KeepCheatBackdrop);
    // Both insertions go in one Relocate call so that index() accounts for both when it remaps
    // branches.
    row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 694, keep }, { 698, clear } });
    return Pack(rows);
  }
  /// <summary>
  /// Lets the cleanup routine skip original words 99-102 when the KeepCheatBackdrop word is set.
  /// </summary>
  internal static byte[] GuardCheatBackdropCleanup(byte[] menu) {
    var rows = Parse(menu);
    Record row = rows.Find(r => r.Id == 4103183301u);
    if (row == null || Read(row.Code, 400) != Crc("MenuIntro_Destroy") || Read(row.Code, 416) != 3503258809u)
      throw new InvalidDataException("Unexpected title backdrop cleanup.");
    var guard = new Injection();
    guard.Add(3079u, KeepCheatBackdrop);
    // Local target 4 is the end of this four-word guard, so this path falls through into original
    // word 99.
    guard.Branch(12, 4, true);
    // Goes to original word 103, mapped by Relocate, and skips the four original words from 99.
    guard.Jump(103, false);
    row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 99, guard } });
    return Pack(rows);
  }
  /// <summary>
  /// Inserts, after a fixed two-word load in each of two menu routines, a compare against
  /// CompactPauseAnchor that can load CompactPausePitch instead.
  /// </summary>
  internal static byte[] AlignPauseHighlight(byte[] menu) {
    var rows = Parse(menu);
    foreach (uint id in new uint[] { 1153575437u, 2140907150u }) {
      Record row = rows.Find(r => r.Id == id);
      bool compact = id == 1153575437u;
      // The first id uses word 72, register 5 and load 3075. The second uses word 61, register 6
      // and load 4099.
      int at = compact ? 72 : 61;
      uint load = compact ? 3075u : 4099u, reg = compact ? 5u : 6u;
      if (row == null || Read(row.Code, at * 4) != load || Read(row.Code, (at + 1) * 4) != 1033476506u)
        throw new InvalidDataException("Unexpected menu highlight position code.");
      var s = new Injection();
      // reg goes into bits 8-15 of the compare word.
      s.Add(11523u, CompactPauseAnchor, 774701072u | reg << 8);
      s.Branch(46, 0, true);
      s.Add(load, CompactPausePitch);
      // The target is 6, the end of the injection, so the branch skips the two-word
      // CompactPausePitch load.
      s.Fixups[0].Target = s.Words.Count;
      // at + 2 puts the code right after the two words checked above.
      row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { at + 2, s } });
    }
    return Pack(rows);
  }
  /// <summary>
  /// Calls the mouse pause native at the start of pausemenu_enter and the resume native at the
  /// start of pausemenu_exit.
  /// </summary>
  internal static byte[] MenuCursorHooks(byte[] frontend) {
    var rows = Parse(frontend);
    Record enter = rows.Find(row => row.Id == Crc("pausemenu_enter"));
    Record exit = rows.Find(row => row.Id == Crc("pausemenu_exit"));
    if (enter == null || exit == null) throw new InvalidDataException("Pause menu lifecycle missing.");
    var pause = new Injection();
    PreviewNative(pause, "cosmic_mouse_pause_menu", 0);
    var resume = new Injection();
    PreviewNative(resume, "cosmic_mouse_resume_game", 0);
    enter.Code = Relocate(enter.Code, new Dictionary<int, Injection> { { 0, pause } });
    exit.Code = Relocate(exit.Code, new Dictionary<int, Injection> { { 0, resume } });
    return Pack(rows);
  }
  /// <summary>
  /// Inserts, before token 20 of the menu input routine, a mouse path made of poll, move and click
  /// branches, checked against a fixed 271-word layout.
  /// </summary>
  internal static byte[] MenuMouseHooks(byte[] menu) {
    var rows = Parse(menu);
    Record row = rows.Find(r => r.Id == 1109846835u);
    if (row == null || row.Code.Length != 1084 || Read(row.Code, 80) != 196887u || Read(row.Code, 84) != 303957190u ||
        Read(row.Code, 184) != 3847u || Read(row.Code, 228) != 1048838u || Read(row.Code, 248) != 69149u ||
        Read(row.Code, 880) != 196631u || Read(row.Code, 884) != Crc("options"))
      throw new InvalidDataException("Unexpected menu input routine.");
    var s = new Injection();
    s.Add(2883607u, 3852473950u, 11522u, 774712336u);
    int idle = s.Fixups.Count;
    s.Branch(46, 0, true);
    s.Add(10247u, Crc("overlay"), 1976343u, Crc("cosmic_mouse_menu_poll"));
    int passive = s.Fixups.Count;
    s.Branch(30, 0, true);
    s.Add(2686999u, 2418494140u, 2752535u, 1956682536u, 2818071u, 3094632654u, 69738016u, 12u, 3331u, 0u, 235736080u);
    int moved = s.Fixups.Count;
    s.Branch(14, 0, true);
    int click = s.Fixups.Count;
    s.Jump(0, true);
    s.Fixups[moved].Target = s.Words.Count;
    s.Add(786457u, 1956682536u);
    // Original words 46-56 and 58-61 are copied into the move path with four new words where word
    // 57 was. This depends on the exact layout checked above.
    for (int i = 46; i < 57; i++) s.Add(Read(row.Code, i * 4));
    s.Add(4118u, 69890u, 1118233u, 4005544937u);
    for (int i = 58; i < 62; i++) s.Add(Read(row.Code, i * 4));
    int done = s.Fixups.Count;
    s.Jump(0, true);
    s.Fixups[click].Target = s.Words.Count;
    s.Add(10247u, Crc("overlay"), 1976343u, Crc("cosmic_mouse_menu_click"), 19406368u, 12u, 3331u, 0u, 235736080u);
    // The click path branches on register 14 to original word 220, which Relocate maps.
    s.Branch(14, 220, false);
    // idle, passive and done all go to the end of the injection and continue with original word
    // 20.
    s.Fixups[idle].Target = s.Fixups[passive].Target = s.Fixups[done].Target = s.Words.Count;
    row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 20, s } });
    return Pack(rows);
  }
  /// <summary>
  /// Returns the IEEE-754 bit pattern of value. GetBytes and ToUInt32 use the same byte order, so
  /// the bits come back unchanged.
  /// </summary>
  static uint FloatWord(float value) {
    return BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
  }
  /// <summary>
  /// Adds mouse wheel polling to the Level Select think routine and a click check to its input
  /// routine. The wheel position constants must match words 57 and 59 of LevelSelect_Enter.
  /// </summary>
  internal static byte[] LevelSelectMouseHooks(byte[] misscr) {
    var rows = Parse(misscr);
    Record enter = rows.Find(r => r.Id == Crc("LevelSelect_Enter"));
    Record think = rows.Find(r => r.Id == 97330177u);
    Record input = rows.Find(r => r.Id == 725947667u);
    uint x = FloatWord(0.35f);
    uint y = FloatWord(0.485f);
    // The byte offsets 224-236 are words 56-59. The x and y bit patterns are probed where the
    // enter code loads them.
    if (enter == null || Read(enter.Code, 224) != 5635u || Read(enter.Code, 228) != x || Read(enter.Code, 232) != 5891u ||
        Read(enter.Code, 236) != y || think == null || think.Code.Length != 396 || Read(think.Code, 48) != 1048838u ||
        Read(think.Code, 120) != 1048582u || input == null || input.Code.Length != 1324 || Read(input.Code, 996) != 131351u ||
        Read(input.Code, 1000) != 3850737679u || Read(input.Code, 1004) != 2823u)
      throw new InvalidDataException("Unexpected Level Select wheel.");
    var wheel = new Injection();
    wheel.Add(10247u, Crc("overlay"), 1976343u, Crc("cosmic_mouse_wheel_poll"));
    int passive = wheel.Fixups.Count;
    wheel.Branch(30, 0, true);
    wheel.Add(10499u, x, 10755u, y, 52960800u, 12u, 3331u, FloatWord(-1f), 235736080u);
    int entered = wheel.Fixups.Count;
    wheel.Branch(14, 0, true);
    int done = wheel.Fixups.Count;
    wheel.Jump(0, true);
    wheel.Fixups[entered].Target = wheel.Words.Count;
    wheel.Add(199686u);
    // When the wheel is entered, code jumps to original word 30 of think after one extra word.
    wheel.Jump(30, false);
    wheel.Fixups[passive].Target = wheel.Fixups[done].Target = wheel.Words.Count;
    // The wheel injection goes before token 12 of the think routine.
    think.Code = Relocate(think.Code, new Dictionary<int, Injection> { { 12, wheel } });
    var click = new Injection();
    click.Add(10247u, Crc("overlay"), 1976343u, Crc("cosmic_mouse_wheel_click"));
    int idle = click.Fixups.Count;
    click.Branch(30, 0, true);
    click.Add(19406368u, 12u, 3331u, FloatWord(1f), 235736080u, 34472469u);
    click.Fixups[idle].Target = click.Words.Count;
    // The click check goes before token 251 of the input routine. If the poll is idle it skips its
    // five words and the original code runs.
    input.Code = Relocate(input.Code, new Dictionary<int, Injection> { { 251, click } });
    return Pack(rows);
  }

  /// <summary>
  /// Builds a mouse ring poll. When entered it runs one word, plus two if loadSelection is set, and
  /// then jumps to original word angleTarget. The idle and done paths fall through.
  /// </summary>
  static Injection RingAngle(int angleTarget, bool loadSelection) {
    Injection s = new Injection();
    s.Add(0x2807, Crc("overlay"), 0x1E2817, Crc("cosmic_mouse_ring_poll"));
    int passive = s.Fixups.Count;
    s.Branch(30, 0, true);
    s.Add(0x290017, 0xF05768D1, 0x2A0017, 0x48EB0FB4,
      0x2B0017, Crc("radius"), 0x04281E20, 12, 0xD03, FloatWord(-1f), 0x0E0D0C10);
    int entered = s.Fixups.Count;
    s.Branch(14, 0, true);
    int done = s.Fixups.Count;
    s.Jump(0, true);
    s.Fixups[entered].Target = s.Words.Count;
    s.Add(0x30C06);
    if (loadSelection) {
        s.Add(0x50017, 0x251D339D);
    }
    s.Jump(angleTarget, false);
    s.Fixups[passive].Target = s.Fixups[done].Target = s.Words.Count;
    return s;
  }
  /// <summary>
  /// Adds ring polling to the hover and stick routines and hold and click checks to the select
  /// routine of the circular display.
  /// </summary>
  internal static byte[] CircularWheelMouseHooks(byte[] circdisp) {
    var rows = Parse(circdisp);
    Record hover = rows.Find(r => r.Id == 3857292444u);
    Record stick = rows.Find(r => r.Id == 3983067749u);
    Record select = rows.Find(r => r.Id == 1398225422u);
    if (hover == null || hover.Code.Length < 868 || Read(hover.Code, 0) != 1245446u || Read(hover.Code, 148) != 1245190u ||
        Read(hover.Code, 152) != 1311494u || stick == null || stick.Code.Length != 272 || Read(stick.Code, 0) != 721158u ||
        Read(stick.Code, 152) != 2051u || Read(stick.Code, 172) != 720902u || select == null || select.Code.Length < 700 ||
        Read(select.Code, 124) != 589830u || Read(select.Code, 128) != 1543u || Read(select.Code, 132) != 2310159729u ||
        Read(select.Code, 164) != 589830u || Read(select.Code, 168) != 1543u || Read(select.Code, 172) != 231495005u ||
        Read(select.Code, 184) != 1543u)
      throw new InvalidDataException("Unexpected circular display input.");
    // Hover jumps to original word 37 and stick to 38 with the selection load. Each injection goes
    // at word 0.
    hover.Code = Relocate(hover.Code, new Dictionary<int, Injection> { { 0, RingAngle(37, false) } });
    stick.Code = Relocate(stick.Code, new Dictionary<int, Injection> { { 0, RingAngle(38, true) } });
    var held = new Injection();
    held.Add(10247u, Crc("overlay"), 1976343u, Crc("cosmic_mouse_button_held"));
    int passive = held.Fixups.Count;
    held.Branch(30, 0, true);
    held.Add(19406368u, 12u, 3331u, FloatWord(1f), 235736080u);
    int released = held.Fixups.Count;
    held.Branch(14, 0, true);
    // When the button is held and the value matches, code goes to original word 41 of select.
    // Otherwise both branches reach the end and original word 31 runs.
    held.Jump(41, false);
    held.Fixups[passive].Target = held.Fixups[released].Target = held.Words.Count;
    var click = new Injection();
    click.Add(10247u, Crc("overlay"), 1976343u, Crc("cosmic_mouse_wheel_click"));
    int idle = click.Fixups.Count;
    click.Branch(30, 0, true);
    click.Add(19406368u, 12u, 3331u, FloatWord(1f), 235736080u, 34472469u);
    click.Fixups[idle].Target = click.Words.Count;
    // Both insertions go in one Relocate call, so the keys 31 and 46 refer to the unchanged code.
    select.Code = Relocate(select.Code, new Dictionary<int, Injection> { { 31, held }, { 46, click } });
    return Pack(rows);
  }
  /// <summary>
  /// Returns true when current matches unhooked record by record, in order, except that the menu
  /// input record only has to contain the cosmic_mouse_menu_poll CRC as an aligned word.
  /// </summary>
  internal static bool IsMenuMouseVariant(byte[] current, byte[] unhooked) {
    List<Record> a, b;
    try {
      a = Parse(current);
      b = Parse(unhooked);
    } catch (InvalidDataException) {
      return false;
    }
    // The order and count of records must match, since records are compared by position and not by
    // id lookup.
    if (a.Count != b.Count) return false;
    byte[] marker = Bytes(new[] { Crc("cosmic_mouse_menu_poll") });
    for (int i = 0; i < a.Count; i++) {
      if (a[i].Id != b[i].Id || a[i].Args != b[i].Args) return false;
      if (a[i].Id != 1109846835u) {
        if (Hash(a[i].Code) != Hash(b[i].Code)) return false;
      } else {
        bool found = false;
        // The scan is word-aligned. A match inside a longer token also counts.
        for (int p = 0; p + 4 <= a[i].Code.Length && !found; p += 4) found = Read(a[i].Code, p) == Read(marker, 0);
        if (!found) return false;
      }
    }
    return true;
  }
  /// <summary>
  /// Changes the pause menu's position word and, unless previous is set, puts layout code around
  /// each of its six Menu_AddOption calls.
  /// </summary>
  internal static byte[] AlignPauseMenu(byte[] frontend, bool previous = false) {
    var rows = Parse(frontend);
    Record row = rows.Find(r => r.Id == Crc("pausemenu_enter"));
    if (row == null) throw new InvalidDataException("Pause menu missing.");
    int scaled = 0;
    int options = 0;
    var insertions = new Dictionary<int, Injection>();
    uint addOption = Crc("Menu_AddOption");
    foreach (int p in Tokens(row.Code)) {
      uint first = Read(row.Code, p * 4);
      if ((first & 0xff) == 3 && Read(row.Code, (p + 1) * 4) == 1058432614u) {
        // The new word is written in place, so its offset stays valid. Tokens was computed before
        // the loop.
        Buffer.BlockCopy(Bytes(new uint[] { previous ? 1058065612u : CompactPauseAnchor }), 0, row.Code, (p + 1) * 4, 4);
        scaled++;
      }
      if (!previous && (first & 0xff) == 7 && Read(row.Code, (p + 1) * 4) == addOption) {
        // Each option sequence must have this exact third word before its surrounding words are
        // placed.
        if (Read(row.Code, (p + 2) * 4) != 84740640u) throw new InvalidDataException("Unexpected pause option call.");
        var before = new Injection();
        before.Add(2952471u, 2418494140u, 11779u, 3155391676u, 791555340u, 12291u, CompactPauseAnchor, 825176075u, 3214617u, 3094632654u);
        insertions.Add(p, before);
        var after = new Injection();
        after.Add(12291u, CompactPauseAnchor, 3149081u, 3094632654u);
        // p + 4 is the word right after the four-word option sequence.
        insertions.Add(p + 4, after);
        options++;
      }
    }
    // Exactly one position word, and six option calls when not previous, or nothing is changed.
    if (scaled != 1 || !previous && options != 6) throw new InvalidDataException("Unexpected pause menu layout.");
    if (!previous) row.Code = Relocate(row.Code, insertions);
    return Pack(rows);
  }
  /// <summary>
  /// Branches on registers 5 and 2 skip everything, and both are set to the end. Otherwise each
  /// stock field gets its preference read and a write guarded by a compare.
  /// </summary>
  static Injection LauncherGameplayOverrides() {
    var s = new Injection();
    s.Add(1287u, Crc("overlay"));
    s.Branch(5, 0, true);
    s.Add(132375u, Crc("cosmic_gameplay_pitch_preference"));
    s.Branch(2, 0, true);
    for (int i = 0; i < StockGameplayFields.Length; i++) {
      PreviewNative(s, "cosmic_gameplay_" + StockGameplayNames[i] + "_preference", 2);
      s.Add(1027u, 3212836864u, 50594321u);
      int skip = s.Fixups.Count;
      s.Branch(3, 0, true);
      // Writes StockGameplayFields[i] only when the preference compare does not skip, so settings
      // not chosen keep their stock value.
      s.Add(1027u, 1065353216u, 134480400u, 1287u, 3846545605u, 525593u, StockGameplayFields[i]);
      s.Fixups[skip].Target = s.Words.Count;
    }
    // Fixups 0 and 1 are the two initial branches, and both lead to the end of the injection.
    s.Fixups[0].Target = s.Words.Count;
    s.Fixups[1].Target = s.Words.Count;
    return s;
  }
  /// <summary>
  /// Adds the launcher preference overrides to the settings initialization. When globals is false
  /// it also saves the stock values on Gameplay confirmation.
  /// </summary>
  internal static byte[] SyncLauncherGameplay(byte[] data, bool globals = false) {
    var rows = Parse(data);
    Record init = rows.Find(r => r.Id == (globals ? 2762518126u : 2280046322u));
    // The globals file uses record 2762518126 at word 69, the other file record 2280046322 at word
    // 75. Both are checked against the same second word.
    int at = globals ? 69 : 75;
    if (init == null || Read(init.Code, at * 4) != (globals ? 775u : 1799u) || Read(init.Code, (at + 1) * 4) != 3562953982u)
      throw new InvalidDataException("Unexpected stock gameplay settings initialization.");
    init.Code = Relocate(init.Code, new Dictionary<int, Injection> { { at, LauncherGameplayOverrides() } });
    if (!globals) {
      Record confirm = rows.Find(r => r.Id == 0x3B77A27E);
      if (confirm == null) throw new InvalidDataException("Missing stock Gameplay confirmation.");
      int save = -1;
      // Every match overwrites save, so the last matching token in the confirmation is used.
      foreach (int p in Tokens(confirm.Code))
        if (Read(confirm.Code, p * 4) == 2311u && Read(confirm.Code, (p + 1) * 4) == 655553823u &&
            Read(confirm.Code, (p + 3) * 4) == 2562044440u)
          save = p;
      if (save < 0) throw new InvalidDataException("Unexpected stock Gameplay confirmation.");
      var s = new Injection();
      // With begin and end 0 and a nonzero preference, PreviewCapture copies no stock words, so
      // init.Code is not read here.
      for (int i = 0; i < StockGameplayFields.Length; i++)
        PreviewCapture(s, init.Code, 0, 0, StockGameplayNames[i], StockGameplayFields[i], false);
      PreviewNative(s, "cosmic_gameplay_save_stock", 0);
      confirm.Code = Relocate(confirm.Code, new Dictionary<int, Injection> { { save, s } });
    }
    return Pack(rows);
  }
  /// <summary>
  /// Appends one string entry to the end of the original bytes: the CRC key, its length including
  /// the NUL, and the ASCII bytes.
  /// </summary>
  public static byte[] English(byte[] original) {
    using (var m = new MemoryStream()) {
      m.Write(original, 0, original.Length);
      byte[] label = Encoding.ASCII.GetBytes("ALL ALIENS\0");
      Word(m, Crc("cosmic_all_aliens_label"));
      Word(m, (uint)label.Length);
      m.Write(label, 0, label.Length);
      return m.ToArray();
    }
  }
  /// <summary>
  /// Renames the single two-argument resolver record to the CosmicOriginalUltimateVoiceResolver id
  /// and appends the records of the embedded resolver resource.
  /// </summary>
  internal static byte[] VoiceResolver(byte[] original) {
    var rows = Parse(original);
    int renamed = 0;
    uint wrapped = Crc("CosmicOriginalUltimateVoiceResolver");
    foreach (var row in rows) {
      // An id that is already renamed means this was run before, so a second wrap is refused.
      if (row.Id == wrapped) throw new InvalidDataException("Voice resolver already wrapped.");
      if (row.Id == 3904911725u) {
        if (row.Args != 2) throw new InvalidDataException("Unexpected voice resolver arguments.");
        row.Id = wrapped;
        renamed++;
      }
    }
    if (renamed != 1) throw new InvalidDataException("Original voice resolver missing.");
    // A later Parse rejects repeated ids, so the resource must not reuse an id already in the
    // file.
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CosmicUltimateVoiceResolver.bin")) {
      if (s == null) throw new InvalidDataException("Voice resolver resource missing.");
      using (var m = new MemoryStream()) {
        s.CopyTo(m);
        rows.AddRange(Parse(m.ToArray()));
      }
    }
    return Pack(rows);
  }
  /// <summary>
  /// Hooks CosmicPresence_ plus level at word 0 of the level's entry record, taken from the Entries
  /// table.
  /// </summary>
  internal static byte[] PresenceMission(byte[] original, string level) {
    // Duplicate ids are kept here, so Pack writes them back. The entry id must still match exactly
    // one record.
    var rows = Parse(original, true);
    uint entry = DiscordPresencePatch.Entries[level];
    int hooked = 0;
    foreach (var row in rows) if (row.Id == entry) {
      if (row.Args != 1) throw new InvalidDataException("Unexpected mission entry arguments.");
      row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, Hook("CosmicPresence_" + level) } });
      hooked++;
    }
    if (hooked != 1) throw new InvalidDataException("Mission entry missing.");
    return Pack(rows);
  }
  /// <summary>
  /// Patches one of three form scripts. globals.ds is changed in two passes, gld_xbx.ds is rebuilt
  /// from the four-arms registration file, and circdisp.ds gets roster and upgrade-wheel edits.
  /// </summary>
  public static byte[] Transform(string file, byte[] original, string fourArmsBundle) {
    if (file == "globals.ds") {
      // The first pass adds the Hero Time hooks and the embedded Hero Time records. It is packed
      // and parsed again so that the second pass works on those offsets.
      var heroRows = Parse(original); int hooked = 0;
      foreach (var row in heroRows) {
        if (row.Id == Crc("global_mission_unload"))
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, Hook("CosmicPresence_menus") } });
        if (row.Id == 3542245486u || row.Id == 3509257796u || row.Id == 698481443u) {
          // The voice sequence is checked in the four words before call, and the observer hook
          // goes before the token at call.
          int call = row.Id == 698481443u ? 89 : 84;
          if (Read(row.Code, (call - 4) * 4) != 1559u || Read(row.Code, (call - 3) * 4) != Crc("playvo") ||
              Read(row.Code, (call - 2) * 4) != 67698720u)
            throw new InvalidDataException("Unexpected original Ultimate voice call.");
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { call, Hook("CosmicHeroObserveVoice") } });
        }
        if (row.Id == Crc("switch_form_update")) {
          // The two names give eight words at word 34. They run in this order.
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 34, Hook("CosmicHeroUpdate", "CosmicUltimateHudUpdate") } });
          hooked++;
        }
        if (row.Id == Crc("destroy_form_switching")) {
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, Hook("CosmicUltimateHudReset", "CosmicHeroUnload") } });
          hooked++;
        }
        if (row.Id == 2865145638u) {
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 87, Hook("CosmicHeroLoad") } });
          hooked++;
        }
      }
      // Only the three lifecycle hooks are counted. The presence and voice hooks are optional.
      if (hooked != 3) throw new InvalidDataException("Original Hero Time lifecycle missing.");
      using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CosmicHeroTime.bin")) {
        if (s == null) throw new IOException("Private Hero Time program missing.");
        using (var m = new MemoryStream()) {
          s.CopyTo(m);
          heroRows.AddRange(Parse(m.ToArray()));
        }
      }
      original = Pack(heroRows);
    }
    var rows = Parse(original); int added = 0;
    if (file == "globals.ds") {
      foreach (var row in rows)
        if (row.Id == 1529187789u) row.Code = File.ReadAllBytes(Path.Combine(fourArmsBundle, "four-arms-upgrade-init.bin"));
      foreach (var row in rows) {
        if (row.Id == Crc("switch_form_update")) {
          int gate = -1;
          // The gate is the word after a unique six-word pattern. A second match throws, so the
          // insertion point is never guessed.
          foreach (int p in Tokens(row.Code))
            if ((p + 6) * 4 <= row.Code.Length && Read(row.Code, p * 4) == 262935u && Read(row.Code, (p + 1) * 4) == 967023756u &&
                Read(row.Code, (p + 4) * 4) == 84155155u && Read(row.Code, (p + 5) * 4) == 394511u) {
              if (gate != -1) throw new InvalidDataException("Ambiguous normal-alien wheel gate.");
              gate = p + 6;
            }
          if (gate < 0) throw new InvalidDataException("Unexpected normal-alien wheel gate.");
          var wheel = new Injection();
          wheel.Add(1027u, 1100480512u, 84155152u, 100992533u);
          // Word 34 now starts the Hero Time hook from the first pass, so the CosmicAlienUpdate
          // hook is placed before it. The same holds for the unload hook at 0 and the load hook at
          // 87.
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 34, Hook("CosmicAlienUpdate") }, { gate, wheel } });
          added++;
        }
        if (row.Id == Crc("destroy_form_switching")) {
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, Hook("CosmicAlienUnload") } });
          added++;
        }
        if (row.Id == 2792358866u) {
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, Hook("CosmicAlienRestore") } });
          added++;
        }
        if (row.Id == 2865145638u) {
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 87, Hook("CosmicAlienLoad") } });
          added++;
        }
      }
      using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CosmicAllAliens.bin")) {
        if (s == null) throw new IOException("The launcher is missing its All Aliens program.");
        using (var m = new MemoryStream()) {
          s.CopyTo(m);
          rows.AddRange(Parse(m.ToArray()));
        }
      }
      // The count is checked after the resource is added. A failure still throws before anything
      // is packed.
      if (added != 4) throw new InvalidDataException("Original form preload lifecycle missing.");
    } else if (file == "gld_xbx.ds") {
      // The parsed input is thrown away, and this file's records come from the bundle.
      rows = Parse(File.ReadAllBytes(Path.Combine(fourArmsBundle, "four-arms-registration.bin")));
      foreach (var row in rows) if (row.Id == 1721107271u) {
        if (row.Code.Length != 920) throw new InvalidDataException("Unexpected form input handler.");
        var skips = new Dictionary<int, Injection>();
        foreach (int at in new[] { 55, 98, 141, 184 }) {
          var s = new Injection();
          // Each of the four skips is a bare branch on register 4 to original word 207, remapped
          // by Relocate.
          s.Branch(4, 207, false);
          skips.Add(at, s);
        }
        row.Code = Relocate(row.Code, skips);
        added++;
      }
      if (added != 1) throw new InvalidDataException("Original form input missing.");
      // This second loop works on the already relocated code, so the tail is found by pattern and
      // not by a fixed index.
      foreach (var row in rows) if (row.Id == 1721107271u) {
        int tail = -1;
        foreach (int p in Tokens(row.Code))
          if (Read(row.Code, p * 4) == 196631u && Read(row.Code, p * 4 + 4) == 2841632831u) {
            if (tail != -1) throw new InvalidDataException("Ambiguous form input tail.");
            tail = p;
          }
        if (tail < 0) throw new InvalidDataException("Original input history update missing.");
        var s = new Injection();
        s.Add(6919u, Crc("cosmic_hero_phase"));
        s.Branch(27, 7, true);
        s.Add(7171u, 0u, 488381200u);
        // The non-local target tail is a token index in the code being relocated, and Relocate
        // maps it past the injection at 0.
        s.Branch(29, tail, false);
        row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 0, s } });
      }
    } else if (file == "circdisp.ds") {
      // Filled from the HUD record below. That record must exist, or the added check throws.
      byte[] emptyIcon = null;
      foreach (var row in rows) {
        if (row.Id == 4126932921u) {
          // All in-place replacements happen before Relocate, because their indexes refer to the
          // unrelocated code.
          ReplaceWord(row.Code, 36, 1118231u, 4355u);
          ReplaceWord(row.Code, 37, 967023756u, 1094713344u);
          ReplaceWord(row.Code, 105, 1118231u, 4355u);
          ReplaceWord(row.Code, 106, 967023756u, 1094713344u);
          var clamp = new Injection();
          clamp.Add(2688262u, 10755u, 1094713344u, 724174096u);
          // Target 7 is the end of the clamp, so the branch skips its last two words.
          clamp.Branch(43, 7, true);
          clamp.Add(10499u, 1100480512u);
          ReplaceWord(row.Code, 48, 286262545u, 286271761u);
          ReplaceWord(row.Code, 54, 319948049u, 319957265u);
          ReplaceWord(row.Code, 61, 370476305u, 370485521u);
          ReplaceWord(row.Code, 68, 421004561u, 421013777u);
          ReplaceWord(row.Code, 70, 452986128u, 452995344u);
          ReplaceWord(row.Code, 73, 268436752u, 268445968u);
          ReplaceWord(row.Code, 79, 84155674u, 688135450u);
          // The clamp goes at 43 and the roster check at 253, using registers 12 and 19.
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 43, clamp }, { 253, RosterUnlockCheck(12, 19) } });
        } else if (row.Id == 2865511134u) {
          ReplaceWord(row.Code, 67, 526103u, 2051u);
          ReplaceWord(row.Code, 68, 967023756u, 1094713344u);
          ReplaceWord(row.Code, 82, 526103u, 2051u);
          ReplaceWord(row.Code, 83, 967023756u, 1094713344u);
          var limit = new Injection();
          limit.Add(10755u, 1094713344u, 724173840u);
          limit.Branch(43, 8, true);
          limit.Add(1027u, 1100480512u, 262937u, 193891090u);
          var unlock = new Injection();
          IfFourArms(unlock, 4, ReadFourArmsUnlock(10));
          var ordinal = new Injection();
          ordinal.Add(2688006u);
          IfFourArms(ordinal, 4, 1027u, 1094713344u);
          ReplaceWord(row.Code, 353, 118817808u, 118827280u);
          // All insertions go in one Relocate call, with the four text-renderer points added
          // below.
          var insertions = new Dictionary<int, Injection> { { 224, limit }, { 234, unlock }, { 347, ordinal } };
          // Each renderer point is checked at the word and the word before it, so a shifted layout
          // throws and is not patched.
          foreach (int at in new[] { 427, 462, 497, 673 }) {
            if (Read(row.Code, at * 4) != 253236512u || Read(row.Code, (at - 1) * 4) != 1074697216u)
              throw new InvalidDataException("Unexpected upgrade text renderer.");
            insertions.Add(at, AlbedoUpgradeText());
          }
          row.Code = Relocate(row.Code, insertions);
        } else if (row.Id == 3639876802u) {
          if (Read(row.Code, 628) != 3591u || Read(row.Code, 632) != 3775682787u || Read(row.Code, 636) != 135137048u ||
              Read(row.Code, 296) != 918041u || Read(row.Code, 300) != 622670749u)
            throw new InvalidDataException("Unexpected upgrade hover widget lookup.");
          // Both hover lookups get the same register-16... register 14 ordinal guard, one at word
          // 74 and one at word 159.
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 74, UpgradeWheelOrdinal(14) }, { 159, UpgradeWheelOrdinal(14) } });
        } else if (row.Id == 3857292444u) {
          if (Read(row.Code, 172) != 2312u || Read(row.Code, 176) != 3775682787u)
            throw new InvalidDataException("Unexpected upgrade wheel hover callback.");
          var hover = new Injection();
          hover.Add(10755u, 1094713344u, 724175120u);
          hover.Branch(43, 6, true);
          hover.Add(2307u, 1100480512u);
          var stick = new Injection();
          stick.Add(2688518u, 10755u, 1094713344u, 724174352u);
          stick.Branch(43, 7, true);
          stick.Add(10499u, 1100480512u);
          ReplaceWord(row.Code, 67, 152045073u, 152054033u);
          if (Read(row.Code, 768) != 4103u || Read(row.Code, 772) != 3775682787u || Read(row.Code, 776) != 168823064u ||
              Read(row.Code, 464) != 1048601u || Read(row.Code, 468) != 622670749u)
            throw new InvalidDataException("Unexpected upgrade stick widget lookup.");
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> {
            { 43, hover }, { 67, stick }, { 116, UpgradeWheelOrdinal(16) }, { 194, UpgradeWheelOrdinal(16) } });
        } else if (row.Id == 1398225422u) {
          if (Read(row.Code, 272) != 2311u) throw new InvalidDataException("Unexpected upgrade select callback.");
          var select = new Injection();
          select.Add(10503u, 3775682787u, 10755u, 1100480512u, 724183312u);
          // Target 14 is the end. It skips the unlock read and the non-local branch on register 41
          // to original word 67.
          select.Branch(43, 14, true);
          select.Add(ReadFourArmsUnlock(41));
          select.Branch(41, 67, false);
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 68, select } });
        } else if (row.Id == 1147888150u) {
          if (Read(row.Code, 1340) != 151520532u) throw new InvalidDataException("Unexpected upgrade exit check.");
          var exit = new Injection();
          // The single body word runs only when the compare on register 11 lets it.
          IfFourArms(exit, 11, 67586u);
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 335, exit } });
        } else if (row.Id == 2162096432u) {
          ReplaceWord(row.Code, 4, 657687u, 2563u);
          ReplaceWord(row.Code, 5, 967023756u, 1094713344u);
          var roster = RosterUnlockCheck(7, 13);
          // Non-local, so 162 is an original word of this record, mapped by Relocate.
          roster.Branch(13, 162, false);
          row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 101, roster } });
        }
      }
      // A new one-argument CosmicRosterUnlocked record of literal words, used by the
      // RosterUnlockCheck sequences above.
      rows.Add(new Record { Id = Crc("CosmicRosterUnlocked"), Args = 1, Code = Bytes(new uint[] {
        263u, 1285321323u, 33554712u, 771u, 1100480512u, 67306000u, 1049631u, 1287u, 1500967386u, 394519u,
        17505815u, 1795u, 1100480512u, 134678040u, 2082u, 33u, 771u, 1093664768u, 67306000u, 1704991u,
        1287u, 3386321570u, 2622752u, 8u, 2082u, 33u, 67586u, 2082u, 33u
      }) });
      foreach (var row in rows) if (row.Id == 2403560147u) {
        if (row.Code.Length != 3076) throw new InvalidDataException("Unexpected form HUD.");
        if (Read(row.Code, 196) != 1580806u || Read(row.Code, 2540) != 1580806u)
          throw new InvalidDataException("Original HUD icon capture missing.");
        using (var m = new MemoryStream()) {
          Word(m, 1572870u);
          Word(m, 1900806u);
          // Copies 452 bytes from byte 908, which is words 227-339, between two leading and eight
          // trailing words. The first guard's jump target 340 is the word right after that range.
          m.Write(row.Code, 908, 452);
          foreach (uint w in new uint[] { 3151878u, 12547u, 0u, 11527u, 1099373513u, 36711712u, 31u, 33u }) Word(m, w);
          emptyIcon = m.ToArray();
        }
        // The guards go right after the two words probed at 49 and 635, and jump to original words
        // 340 and 758.
        row.Code = Relocate(row.Code, new Dictionary<int, Injection> { { 50, EmptySlotGuard(340) }, { 636, EmptySlotGuard(758) } });
        added++;
      }
      if (added != 1) throw new InvalidDataException("Original form HUD missing.");
      // The new record uses the bytes built above. added must be 1, so emptyIcon is set.
      rows.Add(new Record { Id = Crc("CosmicEmptyAlienIcon"), Args = 2, Code = emptyIcon });
    } else {
      throw new ArgumentException("Unsupported script file.");
    }
    return Pack(rows);
  }
  /// <summary>
  /// Checks each form script against its stock hash, builds all patched versions, and only then
  /// writes. An exception on any file leaves all three files as they were.
  /// </summary>
  public static void Ensure(string game) {
    AlienAnimationStreams.Ensure(game);
    string scripts = Path.Combine(game, "global", "scripts");
    string[] files = { "globals.ds", "gld_xbx.ds", "circdisp.ds" };
    string[] hashes = {
      "5bf03a8d2ce2cd8c26176139cd57aea63a15af5e6405a6449e265375ea7103c2",
      "4c090a5b10488ddccd742adf25bc606d2a3cf3c94d5f5ae14f6df60948f09256",
      "2748e4bc8810f9af390f92999acdedbc7ee3b4d4dcbe833606f41c61b36bb576"
    };
    var updates = new Dictionary<string, byte[]>();
    var originals = new Dictionary<string, byte[]>();
    for (int i = 0; i < files.Length; i++) {
      string path = Path.Combine(scripts, files[i]);
      string backup = path + ".cosmic-original";
      // A backup is the source when one exists, so reruns patch the pristine bytes again and do
      // not stack edits.
      byte[] source = File.ReadAllBytes(File.Exists(backup) ? backup : path);
      if (Hash(source) != hashes[i]) throw new InvalidDataException("Unsupported original form script: " + files[i]);
      // The four-arms bundle is read from a sibling of the game folder.
      byte[] patched = Transform(files[i], source, Path.Combine(Path.GetDirectoryName(game), "four-arms"));
      byte[] current = File.ReadAllBytes(path);
      byte[] earlier = patched;
      // earlier keeps the result before these extra passes, so a file patched only that far is
      // still accepted below.
      if (files[i] == "circdisp.ds") patched = CircularWheelMouseHooks(patched);
      if (files[i] == "globals.ds") patched = SyncLauncherGameplay(patched, true);
      string currentHash = Hash(current);
      // The file already matches this build, so it is skipped and no backup or write happens.
      if (currentHash == Hash(patched)) continue;
      // Besides stock and earlier, three fixed hashes are accepted for globals.ds. Any other
      // content throws.
      if (currentHash != hashes[i] && currentHash != Hash(earlier) &&
          !(files[i] == "globals.ds" && (currentHash == "1c99d65b77ad414fc64fa2c890d458d0870753ec338258ecedf21bfbff00ca55" ||
            currentHash == "60490e513f99dd2ecdfaa27c02ef9c98ba0f8f3b0574e0d3436a9458bbc82e36" ||
            currentHash == "e14dc88268fd637c156f532eecd58588131c30aa6732317145c05f6c486f2b4a")))
        throw new IOException("Another version modified " + files[i] + ". Import into a fresh folder.");
      updates[path] = patched;
      originals[path] = source;
    }
    foreach (var update in updates) {
      string backup = update.Key + ".cosmic-original";
      string temporary = update.Key + ".cosmic-new";
      // The backup is written only once, so it keeps the first stock bytes.
      if (!File.Exists(backup)) File.WriteAllBytes(backup, originals[update.Key]);
      File.WriteAllBytes(temporary, update.Value);
      // Writes to a temporary file first and then swaps it in with File.Replace, with no extra
      // backup.
      File.Replace(temporary, update.Key, null);
    }
  }
}
}
