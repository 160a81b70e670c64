/*
 * Encodes a string into a QR symbol of version 1 to 4. Encode tries the versions in order:
 * DataCodewords builds and pads the bit stream or returns null when it is too big, and Interleave
 * splits the data into blocks and appends Reed-Solomon codewords computed with the GF(256) tables.
 * The constructor then draws the function patterns, places the codewords in the zigzag order and
 * applies a mask. When no mask is given, each of the eight is applied, scored with Penalty and
 * undone, and the cheapest one wins. Callers read the finished grid through Dark, IsFunction and
 * Rows.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// The numeric values are the two bits FormatBits writes into the format word, which is why they
/// are not in L..H order; LevelIndex maps them to the table's column order.
/// </summary>
internal enum QrEcc { L = 1, M = 0, Q = 3, H = 2 }

/// <summary>
/// A small, dependency-free QR Code encoder (byte and alphanumeric modes, versions 1..4, error levels L..H),
/// used by the id chips on Syndication. Reed-Solomon + BCH per the ISO spec.
/// </summary>
internal sealed class QrCode
{
    internal const int MaxVersion = 4;
    // The QR alphanumeric set (ISO/IEC 18004): 45 symbols in a fixed order; the encoding below packs two
    // symbols into 11 bits, one into 6.
    internal const string Alphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";
    /// <summary>
    /// Size is 17 + 4 * Version, so 21 modules at version 1 up to 33 at version 4.
    /// </summary>
    internal readonly int Version, Size, Mask;               // Mask: the one applied
    internal readonly QrEcc Ecc;
    internal readonly bool Alnum;                            // Encode treated the text as alphanumeric

    /// <summary>
    /// _function marks the modules that data placement and masking must skip.
    /// </summary>
    private readonly bool[,] _dark, _function;

    // Block structure per version and level (ec per block, blocks, data per block), versions 1..4.
    private static readonly int[,,] Blocks =
    {
        { {7,1,19}, {10,1,16}, {13,1,13}, {17,1,9} },
        { {10,1,34}, {16,1,28}, {22,1,22}, {28,1,16} },
        { {15,1,55}, {26,1,44}, {18,2,17}, {22,2,13} },
        { {20,1,80}, {18,2,32}, {26,2,24}, {16,4,9} },
    };

    /// <summary>The module grid: Dark(row, col). Positions outside the symbol read as light.</summary>
    internal bool Dark(int row, int col) =>
        row >= 0 && col >= 0 && row < Size && col < Size && _dark[row, col];

    /// <summary>True for function modules (finders with separators, timing lines, alignment, format bits,
    /// the dark module); data and error-correction modules are false.</summary>
    internal bool IsFunction(int row, int col) => _function[row, col];

    /// <summary>The module grid as text rows: '1' dark, '0' light.</summary>
    internal string[] Rows()
    {
        var rows = new string[Size];
        for (int ro = 0; ro < Size; ro++)
        {
            var sb = new StringBuilder(Size);
            for (int co = 0; co < Size; co++) sb.Append(_dark[ro, co] ? '1' : '0');
            rows[ro] = sb.ToString();
        }
        return rows;
    }

    /// <summary>
    /// Maps the enum to the Blocks column index, so L, M, Q, H become 0..3.
    /// </summary>
    private static int LevelIndex(QrEcc e) => e switch
    {
        QrEcc.L => 0, QrEcc.M => 1, QrEcc.Q => 2, _ => 3,
    };

    /// <summary>
    /// Example: EcPerBlock(3, Q) reads Blocks[2, 2, 0] = 18, and DataCapacity(3, Q) is 2 * 17 = 34
    /// codewords.
    /// </summary>
    internal static int EcPerBlock(int version, QrEcc e) => Blocks[version - 1, LevelIndex(e), 0];
    internal static int BlockCount(int version, QrEcc e) => Blocks[version - 1, LevelIndex(e), 1];
    internal static int DataPerBlock(int version, QrEcc e) => Blocks[version - 1, LevelIndex(e), 2];
    internal static int DataCapacity(int version, QrEcc e) => BlockCount(version, e) * DataPerBlock(version, e);

    internal static bool IsAlphanumeric(string? s)
    {
        if (s is null) return false;
        // The check is case-sensitive: lowercase letters are not in the set, so such text goes to
        // byte mode. An empty string counts as alphanumeric.
        foreach (char c in s) if (Alphanumeric.IndexOf(c) < 0) return false;
        return true;
    }

    /// <summary>ISO/IEC 18004 bit stream: mode 0100 (byte) or 0010 (alphanumeric: pairs in 11 bits),
    /// the length, the data, a terminator, byte alignment, then the standard pad bytes to the capacity
    /// of this version/level. Null if it doesn't fit.</summary>
    internal static byte[] DataCodewords(string text, int version, QrEcc ecc)
    {
        text ??= "";
        var bits = new List<bool>();
        // Appends the low nb bits of v, most significant first.
        void Put(int v, int nb) { for (int i = nb - 1; i >= 0; i--) bits.Add(((v >> i) & 1) != 0); }

        if (IsAlphanumeric(text))
        {
            Put(0b0010, 4);                                  // mode: alphanumeric
            // The 9-bit and 8-bit count widths are the ones for versions 1..9, which covers
            // MaxVersion.
            Put(text.Length, 9);                             // count (9 bits)
            int i = 0;
            for (; i + 1 < text.Length; i += 2)
            {
                // Example: "AB" gives 10 * 45 + 11 = 461, written in 11 bits.
                int v = Alphanumeric.IndexOf(text[i]) * 45 + Alphanumeric.IndexOf(text[i + 1]);
                Put(v, 11);
            }
            if (i < text.Length) Put(Alphanumeric.IndexOf(text[i]), 6);   // leftover char: 6 bits
        }
        else
        {
            // Byte mode counts UTF-8 bytes, so a non-ASCII character uses two or more bytes of the
            // capacity.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Put(0b0100, 4);                                  // mode: byte
            Put(bytes.Length, 8);                            // count (8 bits)
            foreach (byte b in bytes) Put(b, 8);
        }
        // Example: version 1 at level Q holds 13 codewords, that is 104 bits; byte mode uses 12
        // bits plus 8 per byte, so at most 11 bytes fit.
        int cap = DataCapacity(version, ecc) * 8;
        if (bits.Count > cap) return null!;                  // won't fit: caller loops to next version
        // The terminator is up to four zero bits, fewer when the stream is within four bits of
        // capacity.
        for (int i = 0; i < 4 && bits.Count < cap; i++) bits.Add(false);
        while (bits.Count % 8 != 0) bits.Add(false);
        var data = new byte[cap / 8];
        int n = bits.Count / 8;
        for (int i = 0; i < n; i++)
        {
            int v = 0;
            for (int j = 0; j < 8; j++) v = (v << 1) | (bits[i * 8 + j] ? 1 : 0);
            data[i] = (byte)v;
        }
        // The remaining codewords alternate between the two pad bytes, starting with 0xEC right
        // after the data.
        for (int i = n; i < data.Length; i++) data[i] = (byte)((i - n) % 2 == 0 ? 0xEC : 0x11);
        return data;
    }

    // ---- GF(256) Reed-Solomon ----
    static readonly byte[] _exp = new byte[256], _log = new byte[256];
    static QrCode()                                         // reducing polynomial 0x11D
    {
        int x = 1;
        // Builds the exp and log tables by repeated doubling with reduction. The multiplicative
        // group has order 255, so _exp[255] repeats _exp[0] and GfMul reduces the log sum modulo
        // 255.
        for (int i = 0; i < 255; i++)
        {
            _exp[i] = (byte)x; _log[x] = (byte)i;
            x <<= 1; if ((x & 0x100) != 0) x ^= 0x11D;
        }
        _exp[255] = _exp[0];
    }
    /// <summary>
    /// Zero has no logarithm, so it is handled as a special case.
    /// </summary>
    internal static int GfMul(int a, int b) => (a == 0 || b == 0) ? 0 : _exp[(_log[a] + _log[b]) % 255];

    /// <summary>Reed-Solomon generator polynomial of degree n (multiply by each root).</summary>
    internal static byte[] Generator(int n)
    {
        // The result holds the n coefficients below the implicit leading 1, highest degree first;
        // pass i multiplies the polynomial by (x - 2^i), for i = 0..n-1.
        var poly = new byte[n]; poly[n - 1] = 1; int root = 1;
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                poly[j] = (byte)GfMul(poly[j], root);
                if (j + 1 < n) poly[j] ^= poly[j + 1];
            }
            root = GfMul(root, 2);
        }
        return poly;
    }

    /// <summary>
    /// Polynomial division done as a shift register: each data byte XORed with the leading
    /// remainder byte sets the factor, the remainder shifts left one place, and the generator times
    /// that factor is XORed in. The n bytes left at the end are the block's EC codewords.
    /// </summary>
    internal static byte[] ReedSolomon(byte[] data, int n)
    {
        byte[] gen = Generator(n);
        var r = new byte[n];
        foreach (byte d in data)
        {
            int factor = d ^ r[0];
            Array.Copy(r, 1, r, 0, n - 1); r[n - 1] = 0;
            for (int j = 0; j < n; j++) r[j] ^= (byte)GfMul(gen[j], factor);
        }
        return r;
    }

    /// <summary>Splits into blocks, runs Reed-Solomon per block, interleaves blocks and EC codewords.</summary>
    internal static byte[] Interleave(byte[] data, int version, QrEcc ecc)
    {
        // Blocks are all the same size at versions 1..4, so the data splits into nBlocks
        // consecutive runs of k bytes.
        int nBlocks = BlockCount(version, ecc), k = DataPerBlock(version, ecc), ecLen = EcPerBlock(version, ecc);
        var blocks = new byte[nBlocks][];
        var ec = new byte[nBlocks][];
        for (int i = 0; i < nBlocks; i++)
        {
            blocks[i] = new byte[k];
            Array.Copy(data, i * k, blocks[i], 0, k);
            ec[i] = ReedSolomon(blocks[i], ecLen);
        }
        var stream = new List<byte>(nBlocks * (k + ecLen));
        // Example: version 3 at level Q has 2 blocks of 17 bytes, so the stream is block0[0],
        // block1[0], block0[1], and so on, then the 18 EC bytes of each block interleaved the same
        // way: 70 codewords in all.
        for (int i = 0; i < k; i++) for (int b = 0; b < nBlocks; b++) stream.Add(blocks[b][i]);
        for (int i = 0; i < ecLen; i++) for (int b = 0; b < nBlocks; b++) stream.Add(ec[b][i]);
        return stream.ToArray();
    }

    /// <summary>BCH(15,5) of the format: ecc bits then mask, XORed with 101010000010010 (spec)
    /// (golden: (M,0)=101010000010010, (H,3)=001011010001001).</summary>
    internal static int FormatBits(QrEcc ecc, int mask)
    {
        // Two level bits and three mask bits form a 5-bit value; the loop shifts it 10 places and
        // reduces it by the BCH generator 0x537, which leaves the 10 check bits in rem.
        int data = ((int)ecc << 3) | (mask & 7);
        int rem = data;
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) & 1) * 0x537;
        // The fixed XOR keeps the 15-bit format word from being all zero for any level and mask.
        return ((data << 10) | (rem & 0x3FF)) ^ 0x5412;
    }

    // Patterns: the eight ISO/IEC 18004 mask conditions.
    internal static bool MaskBit(int mask, int row, int col) => mask switch
    {
        0 => (row + col) % 2 == 0,
        1 => row % 2 == 0,
        2 => col % 3 == 0,
        3 => (row + col) % 3 == 0,
        4 => ((row / 2) + (col / 3)) % 2 == 0,
        5 => row * col % 2 + row * col % 3 == 0,
        6 => ((row * col % 2) + (row * col % 3)) % 2 == 0,
        _ => (((row + col) % 2) + (row * col % 3)) % 2 == 0,
    };

    /// <summary>
    /// A mask of -1 makes the constructor choose the mask by penalty.
    /// </summary>
    internal static QrCode Encode(string text, QrEcc ecc) => Encode(text, ecc, -1);
    internal static QrCode Encode(string text, QrEcc ecc, int mask)
    {
        // The smallest version is tried first, so the symbol is as small as the text allows; text
        // that does not fit version 4 throws.
        for (int version = 1; version <= MaxVersion; version++)
        {
            byte[] data = DataCodewords(text, version, ecc);
            if (data is null) continue;
            // Alnum repeats the test DataCodewords used, so it records the mode that was actually
            // encoded.
            return new QrCode(version, ecc, Interleave(data, version, ecc), mask, IsAlphanumeric(text ?? ""));
        }
        throw new ArgumentException("QR: text too long for version " + MaxVersion);
    }

    private QrCode(int version, QrEcc ecc, byte[] codewords, int mask, bool alnum)
    {
        Version = version; Ecc = ecc; Alnum = alnum; Size = 17 + 4 * version;
        _dark = new bool[Size, Size]; _function = new bool[Size, Size];
        // Function patterns come first so PlaceData knows which modules to skip.
        DrawFunctionPatterns();
        PlaceData(codewords);
        // Any mask outside 0..7 starts automatic selection.
        if (mask < 0 || mask > 7)
        {
            // The spec's penalty: evaluate each mask (format patch included) and keep the cheapest.
            int best = int.MaxValue, bestMask = 0;
            for (int m = 0; m < 8; m++)
            {
                // The trial format bits are drawn before scoring because they are part of the
                // scored grid. ApplyMask touches only non-function modules, so the second call
                // restores the data exactly, and the next DrawFormat overwrites the format bits.
                ApplyMask(m); DrawFormat(m);
                int p = Penalty(_dark, Size);
                // Strict comparison keeps the lowest mask number on ties.
                if (p < best) { best = p; bestMask = m; }
                ApplyMask(m);                                 // XOR is its own undo
            }
            mask = bestMask;
        }
        ApplyMask(mask);
        DrawFormat(mask);
        Mask = mask;
    }

    /// <summary>
    /// Every module drawn here is also marked as a function module.
    /// </summary>
    private void Set(int row, int col, bool dark) { _dark[row, col] = dark; _function[row, col] = true; }

    private void DrawFunctionPatterns()
    {
        // Timing patterns: alternating dark/light.
        for (int i = 0; i < Size; i++)
        {
            // Drawn before the finders, which overwrite the timing modules that fall inside them.
            Set(6, i, i % 2 == 0);
            Set(i, 6, i % 2 == 0);
        }
        // Finders with 1-module separators.
        DrawFinder(3, 3);
        // Each finder centre lies 3 modules in from two edges.
        DrawFinder(3, Size - 4);
        DrawFinder(Size - 4, 3);
        // Alignment patterns: single center at versions 2..4.
        if (Version >= 2)
        {
            // At versions 2..4 the only alignment centre that does not overlap a finder is (pos,
            // pos).
            int pos = 4 * Version + 10;                      // v2=18, v3=22, v4=26
            DrawAlignment(pos, pos);
        }
        // Format bits (reserved here, redrawn with the chosen mask) and the fixed dark module.
        DrawFormat(0);
        Set(Size - 8, 8, true);                              // fixed dark module
    }

    private void DrawFinder(int cr, int cc)
    {
        for (int dr = -4; dr <= 4; dr++)
        {
            for (int dc = -4; dc <= 4; dc++)
            {
                int r = cr + dr, c = cc + dc;
                // Clipped at the symbol edge, so only the part of the separator inside the grid is
                // drawn.
                if (r < 0 || c < 0 || r >= Size || c >= Size) continue;
                // Chebyshev distance from the centre: d 0..1 is the dark 3x3 core, 2 the light
                // ring, 3 the dark ring and 4 the light separator.
                int d = Math.Max(Math.Abs(dc), Math.Abs(dr));
                Set(r, c, d != 2 && d != 4);                 // 7x7 with a light ring at d=2, then separator
            }
        }
    }
    private void DrawAlignment(int cr, int cc)
    {
        // The centre and the outer ring are dark, and the ring at distance 1 is light.
        for (int dr = -2; dr <= 2; dr++)
            for (int dc = -2; dc <= 2; dc++)
                Set(cr + dr, cc + dc, Math.Max(Math.Abs(dc), Math.Abs(dr)) != 1);
    }

    private void DrawFormat(int mask)
    {
        int bits = FormatBits(Ecc, mask);
        bool Bit(int i) => ((bits >> i) & 1) != 0;
        // First copy: bits 0..8 run down column 8 and across row 8 around the top-left finder,
        // stepping over the timing module at row and column 6; bits 9..14 then continue leftward
        // along row 8.
        for (int i = 0; i <= 5; i++) Set(i, 8, Bit(i));     // format module placement
        Set(7, 8, Bit(6));
        Set(8, 8, Bit(7));
        Set(8, 7, Bit(8));
        for (int i = 9; i < 15; i++) Set(8, 14 - i, Bit(i));
        // Second copy: bits 0..7 run along row 8 from the right edge, and bits 8..14 run down
        // column 8 near the bottom-left corner.
        for (int i = 0; i < 8; i++) Set(8, Size - 1 - i, Bit(i));
        for (int i = 8; i < 15; i++) Set(Size - 15 + i, 8, Bit(i));
        Set(Size - 8, 8, true);
    }

    private void PlaceData(byte[] cw)                       // the spec's zigzag
    {
        // Bits are taken from each codeword most significant first.
        int bit = 0, total = cw.Length * 8;
        for (int col = Size - 1; col >= 1; col -= 2)
        {
            // When the pair reaches column 6 it shifts to columns 5 and 4, and the loop continues
            // from there.
            if (col == 6) col = 5;                          // skip the timing column
            // The direction alternates for each column pair, starting upward at the right edge.
            bool upward = ((col + 1) & 2) == 0;
            for (int i = 0; i < Size; i++)
            {
                int row = upward ? Size - 1 - i : i;
                for (int j = 0; j < 2; j++)
                {
                    int c = col - j;
                    // Modules left over after the last bit stay light until masking.
                    if (_function[row, c] || bit >= total) continue;
                    _dark[row, c] = ((cw[bit >> 3] >> (7 - (bit & 7))) & 1) != 0;
                    bit++;
                }
            }
        }
    }

    private void ApplyMask(int mask)
    {
        // Only data modules flip, so a second call with the same mask restores them.
        for (int r = 0; r < Size; r++)
            for (int c = 0; c < Size; c++)
                if (!_function[r, c] && MaskBit(mask, r, c)) _dark[r, c] = !_dark[r, c];
    }

    /// <summary>The four penalty rules over the whole symbol:
    /// runs and 2x2 blocks, finder lookalikes, and dark balance. Versions are small: no sampling needed.
    /// </summary>
    internal static int Penalty(bool[,] m, int n)
    {
        int score = 0;
        // Rule 1: every run of 5 or more same-coloured modules in a row or column costs 3 plus one
        // per extra module, and b == n flushes the final run. Example: a run of 7 scores 5.
        for (int pass = 0; pass < 2; pass++)                 // 0 = rows, 1 = columns
        {
            for (int a = 0; a < n; a++)
            {
                int run = 1;
                for (int b = 1; b <= n; b++)
                {
                    if (b < n && At(m, pass, a, b) == At(m, pass, a, b - 1)) { run++; continue; }
                    if (run >= 5) score += 3 + (run - 5);
                    run = 1;
                }
            }
        }
        for (int r = 0; r < n - 1; r++)                      // 2x2 same-color blocks
            for (int c = 0; c < n - 1; c++)
            {
                bool d = m[r, c];
                // Rule 2: each 2x2 block of one colour costs 3, and overlapping blocks count
                // separately.
                if (m[r, c + 1] == d && m[r + 1, c] == d && m[r + 1, c + 1] == d) score += 3;
            }
        // LightRun clips to the symbol, so modules past the edge count as light.
        for (int pass = 0; pass < 2; pass++)                 // 1:1:3:1:1 with 4 light modules on either side
            for (int a = 0; a < n; a++)
                for (int b = 0; b + 6 < n; b++)
                    if (At(m, pass, a, b) && !At(m, pass, a, b + 1) && At(m, pass, a, b + 2)
                        && At(m, pass, a, b + 3) && At(m, pass, a, b + 4) && !At(m, pass, a, b + 5)
                        && At(m, pass, a, b + 6)
                        && (LightRun(m, pass, a, b - 4, b, n) || LightRun(m, pass, a, b + 7, b + 11, n)))
                        score += 40;
        int dark = 0;
        for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) if (m[r, c]) dark++;
        int total = n * n;
        // Rule 4: 10 points for each full 5% step the dark share is away from 50%. Example: 21x21
        // with 250 dark gives |500 - 441| * 10 / 441 = 1, so 10 points.
        score += (Math.Abs(dark * 2 - total) * 10 / total) * 10;
        return score;
    }

    /// <summary>
    /// Pass 0 reads row a and pass 1 reads column a, so each rule scans both directions with one
    /// code path.
    /// </summary>
    private static bool At(bool[,] m, int pass, int a, int b) => pass == 0 ? m[a, b] : m[b, a];
    private static bool LightRun(bool[,] m, int pass, int a, int from, int to, int n)
    {
        for (int k = Math.Max(0, from); k < Math.Min(n, to); k++) if (At(m, pass, a, k)) return false;
        return true;
    }
}
