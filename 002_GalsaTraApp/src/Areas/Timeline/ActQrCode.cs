// Minimal QR Code encoder (model 2) — byte and alphanumeric mode, ECC L/M/Q/H, versions 1–4.
// Reed-Solomon over GF(256) with the QR primitive polynomial 0x11D. Pure
// integer math. Used to render a one-line code as a scannable 2D matrix.

using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra.App.Areas.Timeline
{
/// <summary>
/// Encodes a short string as a QR symbol of version 1 to 4 at a chosen error-correction level.
/// Encode tries versions in order until DataCodewords fits the text, and Interleave appends
/// Reed-Solomon codewords for each block. The private constructor then draws the fixed patterns and
/// lays out the codewords. It applies the requested mask, or the one with the lowest Penalty,
/// before writing the format bits. The finished matrix is read through Dark, IsFunction and Rows
/// and never changes after construction.
/// </summary>
internal sealed class ActQrCode
{
    /// <summary>
    /// Encode's version search stops here; Blocks has exactly this many version rows, so raising it
    /// needs matching table rows.
    /// </summary>
    internal const int MaxVersion = 4;

    // versionIndex 0..3, ecc index 0..3: { ecPerBlock, blocks, dataPerBlock }
    static readonly int[,,] Blocks = {
        { { 7, 1, 19 }, { 10, 1, 16 }, { 13, 1, 13 }, { 17, 1, 9 } },
        { { 10, 1, 34 }, { 16, 1, 28 }, { 22, 1, 22 }, { 28, 1, 16 } },
        { { 15, 1, 55 }, { 26, 1, 44 }, { 18, 2, 17 }, { 22, 2, 13 } },
        { { 20, 1, 80 }, { 18, 2, 32 }, { 26, 2, 24 }, { 16, 4,  9 } },
    };

    internal readonly int Version;
    /// <summary>
    /// Modules per side, 17 + 4 × Version: 21 for version 1, 33 for version 4.
    /// </summary>
    internal readonly int Size;
    internal readonly int Mask;
    internal readonly ActQrEcc Ecc;
    internal readonly bool Alnum;          // alphanumeric mode — QR-spec alnum text

    // Alphanumeric charset (QR spec, index = value): 45 characters, 2 per 11 bits.
    internal const string Alphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";
    /// <summary>
    /// Module colours indexed [row, col], true for dark; after construction this holds the masked
    /// symbol.
    /// </summary>
    readonly bool[,] _dark;
    /// <summary>
    /// Marks the timing, finder, alignment and format modules and the fixed dark module, which
    /// PlaceData and ApplyMask leave alone.
    /// </summary>
    readonly bool[,] _function;

    /// <summary>
    /// Coordinates outside the grid read as light, so callers can probe a quiet zone without range
    /// checks.
    /// </summary>
    internal bool Dark(int row, int col) => row >= 0 && col >= 0 && row < Size && col < Size && _dark[row, col];
    internal bool IsFunction(int row, int col) => _function[row, col];
    internal string[] Rows()
    {
        var rows = new string[Size];
        for (int r = 0; r < Size; r++)
        {
            var s = new StringBuilder(Size);
            for (int c = 0; c < Size; c++) s.Append(_dark[r, c] ? '1' : '0');
            rows[r] = s.ToString();
        }
        return rows;
    }

    static int LevelIndex(ActQrEcc e) => e switch { ActQrEcc.L => 0, ActQrEcc.M => 1, ActQrEcc.Q => 2, _ => 3 };
    internal static int EcPerBlock(int version, ActQrEcc e) => Blocks[version - 1, LevelIndex(e), 0];
    internal static int BlockCount(int version, ActQrEcc e) => Blocks[version - 1, LevelIndex(e), 1];
    internal static int DataPerBlock(int version, ActQrEcc e) => Blocks[version - 1, LevelIndex(e), 2];
    /// <summary>
    /// Total data bytes across all blocks, e.g. version 3 at Q: 2 blocks × 17 = 34.
    /// </summary>
    internal static int DataCapacity(int version, ActQrEcc e) => BlockCount(version, e) * DataPerBlock(version, e);

    // Alphanumeric when every character is in the charset.
    internal static bool IsAlphanumeric(string s)
    {
        // Null fails here, but an empty string passes and is encoded in alphanumeric mode;
        // lowercase letters are outside the charset and force byte mode.
        if (s == null) return false;
        foreach (char c in s) if (Alphanumeric.IndexOf(c) < 0) return false;
        return true;
    }

    // 8-bit data codeword stream for the text + ecc at the given version (4-bit
    // mode, count, terminator, pad bytes). Returns null when it won't fit.
    // Alphanumeric mode is used when the whole text is in that charset; otherwise
    // the text is encoded as UTF-8 bytes.
    internal static byte[] DataCodewords(string text, int version, ActQrEcc ecc)
    {
        string t = text ?? "";
        var bits = new List<bool>();
        void Bits(int v, int n) { for (int i = n - 1; i >= 0; i--) bits.Add(((v >> i) & 1) != 0); }
        if (IsAlphanumeric(t))
        {
            Bits(0b0010, 4);          // alphanumeric mode indicator
            Bits(t.Length, 9);        // character count (9 bits for version ≤ 9)
            int i = 0;
            // Each pair packs into 11 bits as first × 45 + second: "AB" gives 10 × 45 + 11 = 461,
            // and with the 4 mode bits and 9 count bits the stream is 24 bits.
            for (; i + 1 < t.Length; i += 2)
                Bits(Alphanumeric.IndexOf(t[i]) * 45 + Alphanumeric.IndexOf(t[i + 1]), 11);
            if (i < t.Length) Bits(Alphanumeric.IndexOf(t[i]), 6);
        }
        else
        {
            byte[] bytes = Encoding.UTF8.GetBytes(t);
            Bits(0b0100, 4);          // byte mode indicator
            Bits(bytes.Length, 8);    // character count (8 bits for version ≤ 9)
            foreach (byte b in bytes) Bits(b, 8);
        }

        // Capacity in bits, e.g. 19 bytes × 8 = 152 for version 1 at L.
        int cap = DataCapacity(version, ecc) * 8;
        if (bits.Count > cap) return null;
        for (int i = 0; i < 4 && bits.Count < cap; i++) bits.Add(false);     // terminator
        while (bits.Count % 8 != 0) bits.Add(false);
        var data = new byte[cap / 8];
        int n = bits.Count / 8;
        for (int i = 0; i < n; i++)
        {
            int v = 0;
            for (int j = 0; j < 8; j++) v = (v << 1) | (bits[i * 8 + j] ? 1 : 0);
            data[i] = (byte)v;
        }
        bool pad = false;
        // Unused codewords alternate between the two QR pad bytes, starting with 0xEC.
        for (int i = n; i < data.Length; i++) { data[i] = pad ? (byte)0x11 : (byte)0xEC; pad = !pad; }
        return data;
    }

    // ---- Reed-Solomon over GF(256), primitive polynomial 0x11D -------------
    static readonly byte[] _exp = new byte[256];
    static readonly byte[] _log = new byte[256];
    /// <summary>
    /// Builds antilog and log tables by repeated doubling in GF(256) with reduction by 0x11D, so
    /// _exp[i] is 2^i and _log inverts it for nonzero values.
    /// </summary>
    static ActQrCode()
    {
        int x = 1;
        for (int i = 0; i < 255; i++)
        {
            _exp[i] = (byte)x;
            _log[x] = (byte)i;
            x <<= 1;
            if ((x & 0x100) != 0) x ^= 0x11D;
        }
        _exp[255] = _exp[0];
    }

    /// <summary>
    /// Zero has no logarithm, so it is handled before the lookup; otherwise exponents add modulo
    /// 255.
    /// </summary>
    internal static int GfMul(int a, int b) => (a == 0 || b == 0) ? 0 : _exp[(_log[a] + _log[b]) % 255];

    // Generator polynomial coefficients of degree n (highest first, monic).
    internal static byte[] Generator(int n)
    {
        // Holds only the n lower coefficients; the leading x^n term is implied, which is how
        // ReedSolomon consumes it.
        var g = new byte[n];
        g[n - 1] = 1;
        int root = 1;
        // Each pass multiplies the polynomial by (x − 2^i), giving roots 2^0 through 2^(n−1).
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                g[j] = (byte)GfMul(g[j], root);
                if (j + 1 < n) g[j] ^= g[j + 1];
            }
            root = GfMul(root, 2);
        }
        return g;
    }

    /// <summary>
    /// Divides the data, shifted up by n places, by the generator. Each byte is combined with
    /// remainder[0], the register shifts left, and the scaled generator is XORed in. The n bytes
    /// left are the error-correction codewords.
    /// </summary>
    internal static byte[] ReedSolomon(byte[] data, int n)
    {
        byte[] g = Generator(n);
        var remainder = new byte[n];
        foreach (byte b in data)
        {
            int factor = b ^ remainder[0];
            Array.Copy(remainder, 1, remainder, 0, n - 1);
            remainder[n - 1] = 0;
            for (int i = 0; i < n; i++)
                remainder[i] ^= (byte)GfMul(g[i], factor);
        }
        return remainder;
    }

    // Data codewords then RS ecc codewords, interleaved per block.
    internal static byte[] Interleave(byte[] data, int version, ActQrEcc ecc)
    {
        // Splits data into equal blocks, then emits data bytes column by column and error bytes
        // column by column. For version 3 at Q, that gives 34 data bytes followed by 36 error
        // bytes, ordered d0[0], d1[0], d0[1], and so on.
        int blocks = BlockCount(version, ecc);
        int dpb = DataPerBlock(version, ecc);
        int epb = EcPerBlock(version, ecc);
        var datas = new byte[blocks][];
        var ecs = new byte[blocks][];
        for (int b = 0; b < blocks; b++)
        {
            datas[b] = new byte[dpb];
            Array.Copy(data, b * dpb, datas[b], 0, dpb);
            ecs[b] = ReedSolomon(datas[b], epb);
        }
        var output = new List<byte>(blocks * (dpb + epb));
        for (int i = 0; i < dpb; i++) for (int b = 0; b < blocks; b++) output.Add(datas[b][i]);
        for (int i = 0; i < epb; i++) for (int b = 0; b < blocks; b++) output.Add(ecs[b][i]);
        return output.ToArray();
    }

    // ---- Format info (15 bits, BCH-coded, masked) --------------------------
    internal static int FormatBits(ActQrEcc ecc, int mask)
    {
        // Five data bits, the level index above the 3-bit mask number.
        int data = ((int)ecc << 3) | (mask & 7);
        int rem = data;
        // Reduces data × x^10 by the BCH generator to a 10-bit remainder placed below the data;
        // the 15-bit word is then XORed with a fixed mask.
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ (((rem >> 9) & 1) * 0x537);
        return ((data << 10) | (rem & 0x3FF)) ^ 0x5412;
    }

    /// <summary>
    /// True means the mask inverts the module at this position; any number outside 0–6 takes the
    /// last formula.
    /// </summary>
    internal static bool MaskBit(int mask, int row, int col) => mask switch
    {
        0 => (row + col) % 2 == 0,
        1 => row % 2 == 0,
        2 => col % 3 == 0,
        3 => (row + col) % 3 == 0,
        4 => (row / 2 + col / 3) % 2 == 0,
        5 => (row * col) % 2 + (row * col) % 3 == 0,
        6 => ((row * col) % 2 + (row * col) % 3) % 2 == 0,
        _ => ((row + col) % 2 + (row * col) % 3) % 2 == 0
    };

    // ---- Build -------------------------------------------------------------
    internal static ActQrCode Encode(string text, ActQrEcc ecc) => Encode(text, ecc, -1);

    /// <summary>
    /// Picks the smallest version whose capacity holds the text. A 20-character alphanumeric string
    /// needs 4 + 9 + 110 = 123 bits, which fits version 1 at L. Throws ArgumentException when even
    /// version 4 is too small.
    /// </summary>
    internal static ActQrCode Encode(string text, ActQrEcc ecc, int mask)
    {
        int version = -1;
        byte[] data = null;
        for (int v = 1; v <= MaxVersion; v++)
        {
            byte[] d = DataCodewords(text, v, ecc);
            if (d != null) { version = v; data = d; break; }
        }
        if (version < 0) throw new ArgumentException($"QR: text too long for version {MaxVersion}");
        return new ActQrCode(version, ecc, Interleave(data, version, ecc), mask, IsAlphanumeric(text ?? ""));
    }

    private ActQrCode(int version, ActQrEcc ecc, byte[] codewords, int mask, bool alnum)
    {
        Version = version;
        Ecc = ecc;
        Alnum = alnum;
        Size = 17 + 4 * version;
        _dark = new bool[Size, Size];
        _function = new bool[Size, Size];
        // Function patterns must exist before PlaceData so the codeword layout skips their
        // modules.
        DrawFunctionPatterns();
        PlaceData(codewords);

        // Any mask outside 0–7, such as the −1 from the two-argument Encode, asks for automatic
        // selection.
        if (mask < 0 || mask > 7)
        {
            // Apply + evaluate each of the 8 masks, keep the lowest-penalty one.
            int bestPenalty = int.MaxValue, bestMask = 0;
            for (int m = 0; m < 8; m++)
            {
                ApplyMask(m);
                // Format bits for this mask are drawn before scoring, so the penalty sees the
                // symbol as it would be emitted; the XOR below undoes only the data mask.
                DrawFormat(m);
                int p = Penalty(_dark, Size);
                if (p < bestPenalty) { bestPenalty = p; bestMask = m; }
                ApplyMask(m);                                     // un-apply (XOR)
            }
            mask = bestMask;
        }
        ApplyMask(mask);
        DrawFormat(mask);
        Mask = mask;
    }

    private void Set(int row, int col, bool dark) { _dark[row, col] = dark; _function[row, col] = true; }

    private void DrawFunctionPatterns()
    {
        for (int i = 0; i < Size; i++) { Set(6, i, i % 2 == 0); Set(i, 6, i % 2 == 0); }   // timing
        DrawFinder(3, 3);
        DrawFinder(3, Size - 4);
        DrawFinder(Size - 4, 3);
        if (Version >= 2)
        {
            // Versions 2–4 have a single alignment pattern centred at Size − 7, e.g. (18, 18) for
            // version 2.
            int c = 4 * Version + 10;
            DrawAlignment(c, c);
        }
        // Marks the format cells as function modules so data never lands there.
        DrawFormat(0);                                // placeholder, redone after masking
        Set(Size - 8, 8, true);                       // fixed dark module
    }

    /// <summary>
    /// Draws the 7×7 finder with its light separator as a 9×9 square clipped to the grid; rings at
    /// distance 0, 1 and 3 are dark, 2 and 4 light.
    /// </summary>
    private void DrawFinder(int cr, int cc)
    {
        for (int dr = -4; dr <= 4; dr++)
            for (int dc = -4; dc <= 4; dc++)
            {
                int r = cr + dr, c = cc + dc;
                if (r < 0 || c < 0 || r >= Size || c >= Size) continue;
                int d = Math.Max(Math.Abs(dc), Math.Abs(dr));
                Set(r, c, d != 2 && d != 4);
            }
    }

    private void DrawAlignment(int cr, int cc)
    {
        for (int dr = -2; dr <= 2; dr++)
            for (int dc = -2; dc <= 2; dc++)
                Set(cr + dr, cc + dc, Math.Max(Math.Abs(dc), Math.Abs(dr)) != 1);
    }

    /// <summary>
    /// Writes the 15 bits twice: once around the top-left finder and once split between the
    /// top-right and bottom-left corners.
    /// </summary>
    private void DrawFormat(int mask)
    {
        int bits = FormatBits(Ecc, mask);
        bool Bit(int i) => ((bits >> i) & 1) != 0;
        for (int i = 0; i <= 5; i++) Set(i, 8, Bit(i));
        Set(7, 8, Bit(6));
        Set(8, 8, Bit(7));
        Set(8, 7, Bit(8));
        for (int i = 9; i < 15; i++) Set(8, 14 - i, Bit(i));
        for (int i = 0; i < 8; i++) Set(8, Size - 1 - i, Bit(i));
        for (int i = 8; i < 15; i++) Set(Size - 15 + i, 8, Bit(i));
        Set(Size - 8, 8, true);                       // fixed dark module
    }

    /// <summary>
    /// Walks two-column strips from the right edge, alternating upward and downward, and fills the
    /// right column before the left in each row. Codeword bits go in most significant first.
    /// Function modules are skipped, and cells past the last bit stay light.
    /// </summary>
    private void PlaceData(byte[] cw)
    {
        int bitLen = cw.Length * 8, idx = 0;
        for (int right = Size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds the vertical timing line, so from there on every strip shifts left by
            // one.
            if (right == 6) right = 5;
            bool upward = ((right + 1) & 2) == 0;
            for (int vert = 0; vert < Size; vert++)
            {
                int row = upward ? Size - 1 - vert : vert;
                for (int j = 0; j < 2; j++)
                {
                    int col = right - j;
                    if (_function[row, col] || idx >= bitLen) continue;
                    _dark[row, col] = ((cw[idx >> 3] >> (7 - (idx & 7))) & 1) != 0;
                    idx++;
                }
            }
        }
    }

    private void ApplyMask(int mask)
    {
        for (int r = 0; r < Size; r++)
            for (int c = 0; c < Size; c++)
                if (!_function[r, c] && MaskBit(mask, r, c)) _dark[r, c] = !_dark[r, c];
    }

    // Standard four-rule penalty used to choose the best mask.
    internal static int Penalty(bool[,] m, int n)
    {
        int penalty = 0;
        // Rule 1: every run of five or more same-coloured modules in a row or column adds 3 plus
        // one per extra module, e.g. a run of 7 adds 5.
        for (int pass = 0; pass < 2; pass++)          // 0: rows (M[a,b]), 1: columns (M[b,a])
        {
            for (int a = 0; a < n; a++)
            {
                int run = 1;
                for (int b = 1; b <= n; b++)
                {
                    bool end = b == n || At(m, pass, a, b) != At(m, pass, a, b - 1);
                    if (!end) run++;
                    else { if (run >= 5) penalty += 3 + (run - 5); run = 1; }
                }
            }
        }
        for (int r = 0; r < n - 1; r++)
            for (int c = 0; c < n - 1; c++)
            {
                bool v = m[r, c];
                if (m[r, c + 1] == v && m[r + 1, c] == v && m[r + 1, c + 1] == v) penalty += 3;
            }
        // Rule 3: a dark-light-dark-dark-dark-light-dark pattern with four light modules before or
        // after it adds 40; LightRun clamps to the grid, so cells past an edge count as light.
        for (int pass = 0; pass < 2; pass++)
            for (int a = 0; a < n; a++)
                for (int b = 0; b + 6 < n; b++)
                    if (At(m, pass, a, b) && !At(m, pass, a, b + 1) && At(m, pass, a, b + 2) && At(m, pass, a, b + 3) && At(m, pass, a, b + 4) && !At(m, pass, a, b + 5) && At(m, pass, a, b + 6)
                        && (LightRun(m, pass, a, b - 4, b, n) || LightRun(m, pass, a, b + 7, b + 11, n)))
                        penalty += 40;
        // Rule 4 adds 10 points per full 5% step away from a 50% dark share. For example, 260 dark
        // of 441 gives |520 − 441| × 10 / 441 = 1, so the rule adds 10.
        int dark = 0;
        for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) if (m[r, c]) dark++;
        int total = n * n;
        penalty += Math.Abs(dark * 2 - total) * 10 / total * 10;
        return penalty;
    }
    private static bool At(bool[,] m, int pass, int a, int b) => pass == 0 ? m[a, b] : m[b, a];
    private static bool LightRun(bool[,] m, int pass, int a, int from, int to, int n)
    {
        for (int b = Math.Max(0, from); b < Math.Min(n, to); b++) if (At(m, pass, a, b)) return false;
        return true;
    }
}
}
