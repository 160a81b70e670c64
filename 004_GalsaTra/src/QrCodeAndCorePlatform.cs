/*
 * Builds small QR codes and supplies the app's core platform helpers. QrCode.Encode tries versions
 * 1 to 4 in turn. For each it turns the text into padded data codewords, splits them into
 * Reed-Solomon blocks, interleaves them and lays them into a module grid after the fixed patterns
 * are drawn, choosing a mask by lowest penalty unless one is given. The other static classes work
 * independently of each other: a header check for image bytes with an optional decoder hook,
 * forwarders to configuration storage, an RSA signature check for update packages, a secret
 * protector that refuses to save when no platform store exists and logs each distinct outcome
 * once, and path, process and relaunch helpers for the local relay that delegate to the platform
 * layer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace GalsaTra {

/// <summary>
/// The object is immutable once built: all module state is computed in the private constructor,
/// which is reached only through Encode.
/// </summary>
internal sealed class QrCode {
        internal const int MaxVersion = 4;
        internal const string Alphanumeric =
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

        /// <summary>
        /// Size is 17 + 4 × Version, so 21 modules for version 1 and 33 for version 4; Mask holds
        /// the mask actually applied, even when it was chosen automatically.
        /// </summary>
        internal readonly int Version, Size, Mask;
        internal readonly QrEcc Ecc;
        /// <summary>
        /// True when the text was encoded in alphanumeric mode rather than UTF-8 byte mode.
        /// </summary>
        internal readonly bool Alnum;
        /// <summary>
        /// _dark holds the module colours; _function marks modules owned by fixed patterns, which
        /// data placement and masking must skip.
        /// </summary>
        private readonly bool[,] _dark, _function;

        // [version][ecc L,M,Q,H] = { ec codewords per block, blocks, data codewords per block }
        private static readonly int[,,] Blocks = {
            { { 7,1,19 }, { 10,1,16 }, { 13,1,13 }, { 17,1,9 }  },
            { { 10,1,34 }, { 16,1,28 }, { 22,1,22 }, { 28,1,16 } },
            { { 15,1,55 }, { 26,1,44 }, { 18,2,17 }, { 22,2,13 } },
            { { 20,1,80 }, { 18,2,32 }, { 26,2,24 }, { 16,4,9 }  }
        };

        // ===== Encoding =====

        internal bool Dark(int row, int col) => row >= 0 && col >= 0 && row < Size && col < Size && _dark[row, col];
        /// <summary>
        /// Unlike Dark, this accessor is not bounds-checked, so callers must stay within 0..Size-1.
        /// </summary>
        internal bool IsFunction(int row, int col) => _function[row, col];
        /// <summary>
        /// Each string is one row, left to right, with '1' for a dark module and '0' for a light
        /// one; no quiet zone is added.
        /// </summary>
        internal string[] Rows() {
            var rows = new string[Size];
            for (int r = 0; r < Size; r++) {
                var sb = new System.Text.StringBuilder(Size);
                for (int c = 0; c < Size; c++) sb.Append(_dark[r, c] ? '1' : '0');
                rows[r] = sb.ToString();
            }
            return rows;
        }

        /// <summary>
        /// Any QrEcc value other than L, M or Q falls through to the H column.
        /// </summary>
        private static int LevelIndex(QrEcc e) => e == QrEcc.L ? 0 : e == QrEcc.M ? 1 : e == QrEcc.Q ? 2 : 3;

        internal static int EcPerBlock(int version, QrEcc e) => Blocks[version - 1, LevelIndex(e), 0];
        internal static int BlockCount(int version, QrEcc e) => Blocks[version - 1, LevelIndex(e), 1];
        internal static int DataPerBlock(int version, QrEcc e) => Blocks[version - 1, LevelIndex(e), 2];
        /// <summary>
        /// Total data bytes for the symbol; for example, version 1 at L gives 1 block × 19 = 19
        /// bytes, or 152 bits.
        /// </summary>
        internal static int DataCapacity(int version, QrEcc e) => BlockCount(version, e) * DataPerBlock(version, e);

        /// <summary>
        /// Null is never alphanumeric, but the empty string is, so empty text is encoded in
        /// alphanumeric mode with a zero count.
        /// </summary>
        internal static bool IsAlphanumeric(string s) {
            if (s == null) return false;
            foreach (char c in s) if (Alphanumeric.IndexOf(c) < 0) return false;
            return true;
        }

        // Returns the data codewords (with padding) or null if it doesn't fit the version
        internal static byte[] DataCodewords(string text, int version, QrEcc ecc) {
            // Bits are collected most significant first by put, which writes only the low nb bits
            // of v.
            string s = text ?? "";
            var bits = new System.Collections.Generic.List<bool>();
            Action<int, int> put = (v, nb) => { for (int i = nb - 1; i >= 0; i--) bits.Add(((v >> i) & 1) != 0); };
            if (IsAlphanumeric(s)) {
                // Mode indicator plus a 9-bit character count; characters then go in pairs as
                // first index × 45 + second index in 11 bits, so "AB" becomes 10 × 45 + 11 = 461,
                // and an odd last character takes 6 bits.
                put(0x2, 4); put(s.Length, 9);
                int i = 0;
                for (; i + 1 < s.Length; i += 2) put(Alphanumeric.IndexOf(s[i]) * 45 + Alphanumeric.IndexOf(s[i + 1]), 11);
                if (i < s.Length) put(Alphanumeric.IndexOf(s[i]), 6);
            } else {
                // Text that is not alphanumeric falls back to byte mode, with an 8-bit count of
                // UTF-8 bytes rather than characters.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
                put(0x4, 4); put(bytes.Length, 8);
                foreach (byte b in bytes) put(b, 8);
            }
            int cap = DataCapacity(version, ecc) * 8;
            // Returning null tells Encode to try the next larger version.
            if (bits.Count > cap) return null;
            // Up to four zero terminator bits are added, fewer if capacity is reached, then zeros
            // up to a byte boundary.
            for (int i = 0; i < 4 && bits.Count < cap; i++) bits.Add(false);
            while (bits.Count % 8 != 0) bits.Add(false);
            var data = new byte[cap / 8];
            int n = bits.Count / 8;
            for (int i = 0; i < n; i++) {
                int v = 0;
                for (int k = 0; k < 8; k++) v = (v << 1) | (bits[i * 8 + k] ? 1 : 0);
                data[i] = (byte)v;
            }
            // Remaining bytes alternate between two fixed pad values, starting with 0xEC.
            for (int i = n; i < data.Length; i++) data[i] = (i - n) % 2 == 0 ? (byte)0xEC : (byte)0x11;
            return data;
        }

        // ===== Reed-Solomon (GF(256), poly 0x11D) =====

        private static readonly byte[] _exp = new byte[256], _log = new byte[256];
        /// <summary>
        /// Builds exponent and log tables once so GfMul needs only table lookups; x doubles at each
        /// step and is reduced whenever it passes eight bits.
        /// </summary>
        static QrCode() {
            int x = 1;
            for (int i = 0; i < 255; i++) {
                _exp[i] = (byte)x; _log[x] = (byte)i;
                x <<= 1; if ((x & 0x100) != 0) x ^= 0x11D;
            }
            _exp[255] = _exp[0];
        }
        /// <summary>
        /// Multiplies by adding logarithms modulo 255; zero has no logarithm and is handled first.
        /// </summary>
        internal static int GfMul(int a, int b) => (a == 0 || b == 0) ? 0 : _exp[(_log[a] + _log[b]) % 255];

        /// <summary>
        /// Returns the n lower coefficients of the degree-n generator, highest degree first, with
        /// its leading 1 left implicit; each outer pass multiplies by (x + root) by shifting
        /// coefficients one place toward index 0, and root then takes the next power of 2.
        /// </summary>
        internal static byte[] Generator(int n) {
            var g = new byte[n]; g[n - 1] = 1;
            int root = 1;
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < n; j++) {
                    g[j] = (byte)GfMul(g[j], root);
                    if (j + 1 < n) g[j] ^= g[j + 1];
                }
                root = GfMul(root, 2);
            }
            return g;
        }

        /// <summary>
        /// Polynomial long division of the data by the generator: r holds the running remainder
        /// with its highest-degree term in r[0], so the returned n bytes are the error-correction
        /// codewords in order.
        /// </summary>
        internal static byte[] ReedSolomon(byte[] data, int n) {
            var g = Generator(n);
            var r = new byte[n];
            foreach (byte b in data) {
                int factor = b ^ r[0];
                Array.Copy(r, 1, r, 0, n - 1); r[n - 1] = 0;
                for (int i = 0; i < n; i++) r[i] ^= (byte)GfMul(g[i], factor);
            }
            return r;
        }

        // Interleaves data+ecc in blocks (uniform blocks here; the group of large blocks
        // does not apply to versions <= 4)
        internal static byte[] Interleave(byte[] data, int version, QrEcc ecc) {
            // Data must hold exactly nblocks × dpb bytes, which DataCodewords ensures by padding
            // to DataCapacity.
            int nblocks = BlockCount(version, ecc), dpb = DataPerBlock(version, ecc), ec = EcPerBlock(version, ecc);
            var blocks = new byte[nblocks][]; var eccs = new byte[nblocks][];
            for (int i = 0; i < nblocks; i++) {
                blocks[i] = new byte[dpb];
                Array.Copy(data, i * dpb, blocks[i], 0, dpb);
                eccs[i] = ReedSolomon(blocks[i], ec);
            }
            var result = new System.Collections.Generic.List<byte>(nblocks * (dpb + ec));
            // Output takes byte i of every block before byte i + 1, first for data and then for
            // error correction; for version 3 at Q, two blocks of 17 data and 18 ec bytes give 70
            // bytes, starting block1[0], block2[0], block1[1].
            for (int i = 0; i < dpb; i++) for (int b = 0; b < nblocks; b++) result.Add(blocks[b][i]);
            for (int i = 0; i < ec; i++) for (int b = 0; b < nblocks; b++) result.Add(eccs[b][i]);
            return result.ToArray();
        }

        // Format bits: ecc(2: L=01,M=00,Q=11,H=10) + mask(3), BCH and XOR 0x5412
        internal static int FormatBits(QrEcc ecc, int mask) {
            // The enum's integer value is used directly as the two level bits, followed by the
            // three mask bits.
            int data = ((int)ecc << 3) | (mask & 7);
            int rem = data;
            // Runs the five data bits through ten reduction steps and keeps the low 10 bits as the
            // check part, giving 15 bits before the final XOR.
            for (int i = 0; i < 10; i++) rem = (rem << 1) ^ (((rem >> 9) & 1) * 0x537);
            return ((data << 10) | (rem & 0x3FF)) ^ 0x5412;
        }

        /// <summary>
        /// Returns true where a mask flips a module; mask 7 and any value outside 0..6 use the last
        /// formula, and the divisions in mask 4 are integer divisions.
        /// </summary>
        internal static bool MaskBit(int mask, int row, int col) {
            int i = row, j = col;
            switch (mask) {
                case 0: return (i + j) % 2 == 0;
                case 1: return i % 2 == 0;
                case 2: return j % 3 == 0;
                case 3: return (i + j) % 3 == 0;
                case 4: return (i / 2 + j / 3) % 2 == 0;
                case 5: return (i * j) % 2 + (i * j) % 3 == 0;
                case 6: return ((i * j) % 2 + (i * j) % 3) % 2 == 0;
                default: return ((i + j) % 2 + (i * j) % 3) % 2 == 0;
            }
        }

        internal static QrCode Encode(string text, QrEcc ecc) => Encode(text, ecc, -1);
        /// <summary>
        /// A mask outside 0..7, such as the -1 passed by the two-argument overload, asks the
        /// constructor to pick one; the smallest version whose capacity fits the text is always
        /// used.
        /// </summary>
        internal static QrCode Encode(string text, QrEcc ecc, int mask) {
            for (int version = 1; version <= MaxVersion; version++) {
                byte[] data = DataCodewords(text, version, ecc);
                if (data != null) return new QrCode(version, ecc, Interleave(data, version, ecc), mask, IsAlphanumeric(text ?? ""));
            }
            throw new ArgumentException("QR: text too long for version " + MaxVersion);
        }

        private QrCode(int version, QrEcc ecc, byte[] codewords, int mask, bool alnum) {
            Version = version; Ecc = ecc; Alnum = alnum;
            Size = 17 + 4 * version;
            _dark = new bool[Size, Size]; _function = new bool[Size, Size];

            // Function patterns must be drawn before PlaceData, because placement skips every
            // module already marked in _function.
            DrawFunctionPatterns();
            PlaceData(codewords);

            if (mask < 0 || mask > 7) {                 // automatic: the one with minimum penalty
                int best = int.MaxValue, bestMask = 0;
                for (int m = 0; m < 8; m++) {
                    // Format bits for the candidate mask are drawn before scoring, so the penalty
                    // reflects the final symbol; applying the same XOR mask twice restores the
                    // data, which the second ApplyMask relies on.
                    ApplyMask(m); DrawFormat(m);
                    int p = Penalty(_dark, Size);
                    if (p < best) { best = p; bestMask = m; }
                    ApplyMask(m);                       // undo
                }
                mask = bestMask;
            }
            ApplyMask(mask); DrawFormat(mask);
            Mask = mask;
        }

        /// <summary>
        /// Every module written through Set becomes a function module, so later data placement will
        /// not overwrite it.
        /// </summary>
        private void Set(int row, int col, bool dark) { _dark[row, col] = dark; _function[row, col] = true; }

        private void DrawFunctionPatterns() {
            // Timing lines run the full width along row 6 and column 6; the finders drawn after
            // them overwrite the parts near the corners.
            for (int i = 0; i < Size; i++) { Set(6, i, i % 2 == 0); Set(i, 6, i % 2 == 0); }   // timings
            DrawFinder(3, 3);
            DrawFinder(3, Size - 4);
            DrawFinder(Size - 4, 3);
            // A single alignment pattern sits at 4 × Version + 10 on both axes, for example 18 for
            // version 2, which is Size - 7.
            if (Version >= 2) { int p = 4 * Version + 10; DrawAlignment(p, p); }
            // Drawing with mask 0 here only marks the format cells as function modules; the
            // constructor rewrites them with the chosen mask.
            DrawFormat(0);                              // reserve the area (real bits in the ctor)
            Set(Size - 8, 8, true);                     // dark module
        }

        /// <summary>
        /// Draws a 9×9 area around the centre, clipped at the symbol edge: the rings at Chebyshev
        /// distance 2 and 4 are light, the outer one forming the separator, and the rest is dark.
        /// </summary>
        private void DrawFinder(int cr, int cc) {
            for (int dr = -4; dr <= 4; dr++) for (int dc = -4; dc <= 4; dc++) {
                int r = cr + dr, c = cc + dc;
                if (r < 0 || c < 0 || r >= Size || c >= Size) continue;
                int dist = Math.Max(Math.Abs(dr), Math.Abs(dc));
                Set(r, c, dist != 2 && dist != 4);
            }
        }

        private void DrawAlignment(int cr, int cc) {
            for (int dr = -2; dr <= 2; dr++) for (int dc = -2; dc <= 2; dc++)
                Set(cr + dr, cc + dc, Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1);
        }

        private void DrawFormat(int mask) {
            int bits = FormatBits(Ecc, mask);
            Func<int, bool> bit = i => ((bits >> i) & 1) != 0;
            // copy 1: around the top-left finder
            for (int i = 0; i <= 5; i++) Set(i, 8, bit(i));
            Set(7, 8, bit(6)); Set(8, 8, bit(7)); Set(8, 7, bit(8));
            // Bits 9 to 14 go along row 8 in columns 5 down to 0, again skipping column 6.
            for (int i = 9; i < 15; i++) Set(8, 14 - i, bit(i));
            // copy 2: next to the other finders
            for (int i = 0; i < 8; i++) Set(8, Size - 1 - i, bit(i));
            for (int i = 8; i < 15; i++) Set(Size - 15 + i, 8, bit(i));
            // The dark module shares column 8 with the second copy, so it is set again after the
            // format bits.
            Set(Size - 8, 8, true);
        }

        private void PlaceData(byte[] cw) {
            // Walks two-column strips from the right edge, alternating upward and downward, and
            // writes bits most significant first into every module that is not a function module.
            int bitIdx = 0, total = cw.Length * 8;
            for (int right = Size - 1; right >= 1; right -= 2) {
                // Column 6 holds the vertical timing line, so the strip shifts left by one and
                // covers columns 5 and 4 instead.
                if (right == 6) right = 5;
                // For version 1 the first strip has right = 20, so (21 & 2) == 0 and it runs
                // upward; the next, right = 18, runs downward.
                bool upward = ((right + 1) & 2) == 0;
                for (int vert = 0; vert < Size; vert++) {
                    int r = upward ? (Size - 1 - vert) : vert;
                    for (int j = 0; j < 2; j++) {
                        int c = right - j;
                        // Once all codeword bits are placed, leftover modules stay light before
                        // masking.
                        if (_function[r, c] || bitIdx >= total) continue;
                        bool dark = ((cw[bitIdx >> 3] >> (7 - (bitIdx & 7))) & 1) != 0;
                        _dark[r, c] = dark;
                        bitIdx++;
                    }
                }
            }
        }

        /// <summary>
        /// An XOR over data modules only, so calling it twice with the same mask changes nothing.
        /// </summary>
        private void ApplyMask(int mask) {
            for (int r = 0; r < Size; r++) for (int c = 0; c < Size; c++)
                if (!_function[r, c] && MaskBit(mask, r, c)) _dark[r, c] = !_dark[r, c];
        }

        // Penalty per rows+columns (runs >= 5, 2x2 blocks, finder-like patterns, imbalance)
        internal static int Penalty(bool[,] m, int n) {
            // Scored on the whole matrix, function modules included.
            int penalty = 0;
            for (int pass = 0; pass < 2; pass++) {      // 0 = horizontal, 1 = vertical
                for (int a = 0; a < n; a++) {
                    int run = 1;
                    // b runs one past the end so the final run in each line is scored; a run of 7
                    // same-coloured modules adds 3 + 2 = 5.
                    for (int b = 1; b <= n; b++) {
                        if (b < n && At(m, pass, a, b) == At(m, pass, a, b - 1)) { run++; continue; }
                        if (run >= 5) penalty += 3 + (run - 5);
                        run = 1;
                    }
                }
            }
            for (int r = 0; r < n - 1; r++) for (int c = 0; c < n - 1; c++) {
                bool t = m[r, c];
                // Each 2×2 same-colour square adds 3, and overlapping squares are counted
                // separately.
                if (m[r, c + 1] == t && m[r + 1, c] == t && m[r + 1, c + 1] == t) penalty += 3;
            }
            for (int pass = 0; pass < 2; pass++) for (int a = 0; a < n; a++)
                for (int b = 0; b + 6 < n; b++) {
                    // A dark-light-dark-dark-dark-light-dark sequence adds 40 when four light
                    // modules precede or follow it; LightRun clips to the matrix, so cells past
                    // the edge count as light.
                    if (At(m, pass, a, b) && !At(m, pass, a, b + 1) && At(m, pass, a, b + 2) &&
                        At(m, pass, a, b + 3) && At(m, pass, a, b + 4) && !At(m, pass, a, b + 5) && At(m, pass, a, b + 6)
                        && (LightRun(m, pass, a, b - 4, b, n) || LightRun(m, pass, a, b + 7, b + 11, n)))
                        penalty += 40;
                }
            int dark = 0;
            for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) if (m[r, c]) dark++;
            int total = n * n;
            // Integer arithmetic in steps of ten: for a 21×21 symbol with 300 dark modules, |600 -
            // 441| × 10 / 441 = 3, giving 30.
            penalty += Math.Abs(dark * 2 - total) * 10 / total * 10;
            return penalty;
        }

        private static bool At(bool[,] m, int pass, int a, int b) => pass == 0 ? m[a, b] : m[b, a];
        private static bool LightRun(bool[,] m, int pass, int a, int from, int to, int n) {
            for (int x = Math.Max(0, from); x < Math.Min(n, to); x++) if (At(m, pass, a, x)) return false;
            return true;
        }
}

public static class CorePlatform {
        /// <summary>
        /// When set, its answer replaces the header checks below.
        /// </summary>
        public static Func<byte[], bool> ImageDecoder;  // set by the platform layer at startup

        internal static bool IsDecodableImage(byte[] d) {
            if (d == null || d.Length == 0) return false;
            // Read once into a local so a concurrent reassignment cannot change the delegate
            // between the null check and the call; any exception from the decoder counts as not
            // decodable.
            var dec = ImageDecoder;
            if (dec != null) { try { return dec(d); } catch { return false; } }
            // Fallback (no decoder registered): recognized headers only.
            if (d.Length >= 8 && d[0] == 137 && d[1] == 80 && d[2] == 78 && d[3] == 71) return true; // PNG
            if (d.Length >= 3 && d[0] == 255 && d[1] == 216 && d[2] == 255) return true; // JPEG
            if (d.Length >= 6 && d[0] == 71 && d[1] == 73 && d[2] == 70 && d[3] == 56) return true; // GIF8
            // Requires bytes 0, 1 and 3 to be zero, a type byte of 1 or 2, and a nonzero value in
            // bytes 4 and 5.
            if (d.Length >= 6 && d[0] == 0 && d[1] == 0 && (d[2] == 1 || d[2] == 2) && d[3] == 0 && (d[4] | d[5]) != 0) return true; // CUR | ICO
            if (d.Length >= 14 && d[0] == 'B' && d[1] == 'M') return true; // BMP
            if (d.Length >= 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F' && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P') return true; // WebP
            return false;
        }
}

    /// <summary>
    /// Public forwarders that expose internal configuration, connection and runtime helpers without
    /// widening those types' visibility.
    /// </summary>
    public static class CoreAppBridge {
        /// <summary>
        /// setAside is whatever ZeroLocalState.LoadConfigOrSetAside reports through its own out
        /// parameter.
        /// </summary>
        public static AC LoadOrSetAside(string cfgFile, out string setAside) =>
            ZeroLocalState.LoadConfigOrSetAside(cfgFile, out setAside);
        public static void WriteAtomic(string cfgFile, string data) =>
            ZeroLocalState.WriteConfigAtomic(cfgFile, data);
        public static void ClearProjectConnections() => ProjectConnectionsStore.Clear();
        public static void EnsureCodePages() => AppRuntime.EnsureCodePages();
    }

internal static class CoreOtaSignature {
        /// <summary>
        /// Returns false rather than throwing for a key below minKeyBits, a signature whose length
        /// differs from the modulus size, or a failed check; a 2048-bit key needs exactly a
        /// 256-byte signature. Exceptions from parsing the key XML are not caught.
        /// </summary>
        internal static bool VerifyPkcs1Sha256(string rsaPublicXml, byte[] data, byte[] sig, int minKeyBits) {
            using (var rsa = System.Security.Cryptography.RSA.Create()) {
                rsa.FromXmlString(rsaPublicXml);
                if (rsa.KeySize < minKeyBits) return false;  // rejects weak keys
                if (sig.Length != rsa.KeySize / 8) return false;
                byte[] hash;
                using (var sha = System.Security.Cryptography.SHA256.Create()) hash = sha.ComputeHash(data);
                // The data is hashed with SHA-256 first, and the hash is checked with PKCS#1 v1.5
                // padding.
                return rsa.VerifyHash(hash, sig, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            }
        }
}

    internal static class CoreSecrets {
        // Test that needs the store without a backend configured (backend defaults come
        // from Platform; direct Core tests would see "no system backend" in CI)
        internal static ISecretStore StoreForTest;
        // Test that exercises the Windows delegation path on a mac runner.
        internal static bool DelegateOnWindowsForTest;
        /// <summary>
        /// Guards _platform, _noBaseDir and _lastLogged.
        /// </summary>
        private static readonly object _lk = new object();
        private static ISecretStore _platform;       // created once, reused
        /// <summary>
        /// Set when the last macOS attempt found no usable data folder, so Check can report that
        /// specific reason.
        /// </summary>
        private static bool _noBaseDir;
        private static string _lastLogged;

        /// <summary>
        /// On Windows, BackendName reports DPAPI without consulting Store at all.
        /// </summary>
        internal static bool UsesDpapi => System.OperatingSystem.IsWindows() && !DelegateOnWindowsForTest;
        internal static ISecretStore Store() {
            // The test store bypasses both the lock and the caching.
            if (StoreForTest != null) return StoreForTest;
            lock (_lk) {
                // Only macOS ever assigns _platform, so on other systems Store returns null unless
                // a test store is set.
                if (_platform == null && System.OperatingSystem.IsMacOS()) {
                    // The store is only created and cached once the data directory is usable.
                    string dir = null; try { dir = AppPaths.BaseDir; } catch { }
                    // Nothing is cached on failure, so a later call tries again once the data
                    // folder becomes available.
                    if (!UsableBaseDir(dir)) { _noBaseDir = true; return null; }
                    _noBaseDir = false;
                    _platform = new MacSecretStore(dir, false);
                }
                return _platform;
            }
        }
        // Only a non-empty, rooted data directory is usable.
        internal static bool UsableBaseDir(string dir) => !string.IsNullOrEmpty(dir) && System.IO.Path.IsPathRooted(dir);

        /// <summary>
        /// Never throws: a missing store reads "none", and a failing or null backend name reads
        /// "unavailable".
        /// </summary>
        internal static string BackendName {
            get {
                if (UsesDpapi) return "dpapi-currentuser";
                var s = Store();
                if (s == null) return "none";
                try { return s.BackendName ?? "unavailable"; } catch { return "unavailable"; }
            }
        }

        internal static byte[] Protect(byte[] data, byte[] entropy, System.Security.Cryptography.DataProtectionScope scope) {
            // Check runs outside the try, so its exceptions, including
            // PlatformNotSupportedException, reach the caller unwrapped and are not logged as a
            // refusal.
            var s = Check(entropy, scope, true);
            try {
                var b = s.Protect(data);
                if (b == null) throw new System.Security.Cryptography.CryptographicException("the platform secret store returned nothing");  // treated as a failure, not as "saved"
                Note("secrets_ok", "SECRETS: platform secret store in use (" + Backend(s) + "): secrets are saved", s);
                return b;
            } catch (System.Exception ex) {
                Note("secrets_refused", "SECRETS: the platform secret store refused to protect (" + Backend(s) + ": " + ex.GetType().Name + " " + ex.Message + "). Nothing is saved: the session stays in memory until GalsaTra closes, no plaintext fallback.", s);
                // Every other exception type is wrapped, so failures of the store call surface
                // only as CryptographicException, with the original kept as the inner exception.
                if (ex is System.Security.Cryptography.CryptographicException) throw;
                throw new System.Security.Cryptography.CryptographicException("platform secret store: " + ex.Message, ex);
            }
        }

        internal static byte[] Unprotect(byte[] blob, byte[] entropy, System.Security.Cryptography.DataProtectionScope scope) {
            // Same flow as Protect, except that success is not logged, so a successful open does
            // not clear the status detail.
            var s = Check(entropy, scope, false);
            try {
                var b = s.Unprotect(blob);
                if (b == null) throw new System.Security.Cryptography.CryptographicException("the platform secret store returned nothing");  // treated as unreadable, not as "secret empty"
                return b;
            } catch (System.Exception ex) {
                Note("secrets_unreadable", "SECRETS: a saved secret could not be opened (" + Backend(s) + ": " + ex.GetType().Name + "); it is treated as missing.", s);
                if (ex is System.Security.Cryptography.CryptographicException) throw;
                throw new System.Security.Cryptography.CryptographicException("platform secret store: " + ex.Message, ex);
            }
        }
        // Shared contract checks for Win (delegated) and mac.
        private static ISecretStore Check(byte[] entropy, System.Security.Cryptography.DataProtectionScope scope, bool protect) {
            // Only null or empty entropy and the current-user scope are accepted; both checks run
            // before the store is looked up.
            if (entropy != null && entropy.Length > 0) throw new System.Security.Cryptography.CryptographicException("optional entropy is not supported by the platform secret store");
            if (scope != System.Security.Cryptography.DataProtectionScope.CurrentUser) throw new System.Security.Cryptography.CryptographicException("only DataProtectionScope.CurrentUser is supported by the platform secret store");
            var s = Store();
            // The macOS case with no data folder gets its own message; _noBaseDir was just
            // refreshed by the Store call above.
            if (s == null && System.OperatingSystem.IsMacOS() && _noBaseDir) { Note("secrets_no_store", "SECRETS: the macOS secret store was not created: AppPaths has no base folder (sandbox variables incomplete?). Nothing is saved or opened, no plaintext fallback.", null); throw new System.Security.Cryptography.CryptographicException("platform secret store not created: AppPaths.BaseDir is not available"); }
            if (s == null) { Note("secrets_no_store", "SECRETS: no platform secret store on this OS: nothing is saved (session in memory only).", null); throw new System.PlatformNotSupportedException("DPAPI is Windows-only and there is no platform secret store on this OS"); }
            return s;
        }

        /// <summary>
        /// Builds a diagnostic label: stores that also implement ISecretStoreDiagnostics add their
        /// current backend, last status and key location, and any exception yields "?".
        /// </summary>
        internal static string Backend(ISecretStore s) {
            if (s == null) return "none";
            try {
                if (s is ISecretStoreDiagnostics d) return d.CurrentBackend + ", OSStatus " + d.LastStatus + ", key " + d.KeyLocation;
                return s.BackendName ?? "?";
            } catch { return "?"; }
        }

        private static void Note(string evt, string text, ISecretStore s) {
            // A successful save clears the status detail.
            if (evt == "secrets_ok") AuthClient.SecretStoreDetail = "";
            else {
                // Any other event replaces the detail with the backend description, or with a
                // fixed text when there is no store.
                var backend = s == null ? "no secret store on this system" : Backend(s);
                AuthClient.SecretStoreDetail = backend;
            }
            // The status detail is updated on every call, but a message identical to the previous
            // one is neither logged nor audited again; logging and audit failures are swallowed.
            lock (_lk) { if (text == _lastLogged) return; _lastLogged = text; }
            try { FO.Log(text); } catch { }
            // Audit entry alongside the other auth events.
            try { AuthClient.AuthAudit(evt, text); } catch { }
        }
        internal static string LastLoggedForTest {
            get { lock (_lk) { return _lastLogged; } }
        }
        /// <summary>
        /// Clears the duplicate-message memory and the test overrides but keeps any cached platform
        /// store.
        /// </summary>
        internal static void ResetForTest() { lock (_lk) { _lastLogged = null; } StoreForTest = null; DelegateOnWindowsForTest = false; }
}

    internal static class CoreMcpPlatform {
        /// <summary>
        /// All these paths are derived from AppPaths.BaseDir on each call; ConversationsDir sits
        /// inside the mcp folder.
        /// </summary>
        internal static string LogsDir() => System.IO.Path.Combine(AppPaths.BaseDir, "logs");
        internal static string McpCtrlFile() => System.IO.Path.Combine(AppPaths.BaseDir, ".mcp_ctrl.json");
        internal static string McpDir() => System.IO.Path.Combine(AppPaths.BaseDir, "mcp");
        internal static string ConversationsDir() => System.IO.Path.Combine(McpDir(), "conv");

        /// <summary>
        /// Returns the folder that contains the data folder, only on Windows outside sandbox mode
        /// and only when the data folder is named GalsaTra in any letter case. For example,
        /// "C:\Data\GalsaTra\" is trimmed and yields "C:\Data". Every other case, including
        /// exceptions, yields the empty string.
        /// </summary>
        internal static string LocalAppDataForInstalled() {
            try {
                if (!System.OperatingSystem.IsWindows() || AppPaths.IsSandboxMode) return "";
                var dir = (AppPaths.BaseDir ?? "").TrimEnd('\\', '/');
                if (!string.Equals(System.IO.Path.GetFileName(dir), "GalsaTra", System.StringComparison.OrdinalIgnoreCase)) return "";
                return System.IO.Path.GetDirectoryName(dir) ?? "";
            } catch { return ""; }
        }

        /// <summary>
        /// Returns 0 when the platform lookup throws.
        /// </summary>
        internal static int ParentPid(int pid) { try { return Platform.Processes.ParentPid(pid); } catch { return 0; } }

        // Parent-death watcher: delegates to the platform layer. Returns false (exit on
        // stdin EOF only) when there is no watchable pid or the watch cannot be registered.
        internal static bool WatchPid(int pid, System.DateTime notAfterUtc, System.Action<string> onGone) {
            // No watch is attempted without a positive pid and a callback; the caller then relies
            // on stdin EOF.
            if (pid <= 0 || onGone == null) { McpDiag.Log("parent-watch: parent not identified - exit on stdin EOF only"); return false; }
            string mode = null; bool watching = false;
            // An exception from the platform becomes mode "error <type name>" and counts as not
            // watching.
            try { watching = Platform.Processes.WatchExit(pid, notAfterUtc, onGone, out mode); }
            catch (System.Exception ex) { mode = "error " + ex.GetType().Name; watching = false; }
            McpDiag.Log((watching ? "parent-watch: " : "parent-watch: ") + (mode ?? "not watched") + (watching ? "" : " - exit on stdin EOF only"));
            return watching;
        }

        internal static string LongPath(string p) => p;

        // Ends this process with an exit code through the platform launcher.
        internal static void HardExit(int code) {
            Platform.Launcher.HardExit(code);
        }

        internal static bool Relaunch(string exe, string args, bool withClient, out int exitCode) {
            exitCode = 1;
            try {
                var procs = Platform.Processes;
                // The parent is taken as the client only when both start times are known and the
                // parent started no more than one second after this process; a parent started 5 s
                // later is ignored, and clientPid stays 0.
                int me = procs.CurrentPid, parent = procs.ParentPid(me);
                int clientPid = 0; long clientCtd = 0;
                if (parent > 0) {
                    var pt = procs.StartTimeUtc(parent); var mt = procs.StartTimeUtc(me);
                    if (pt != System.DateTime.MinValue && mt != System.DateTime.MinValue && pt <= mt.AddSeconds(1)) { clientPid = parent; clientCtd = pt.Ticks; }
                }
                var childArgs = args ?? "";
                // The client is passed to the child as its pid and start-time ticks joined by a
                // colon.
                if (withClient && clientPid > 0) childArgs += " --mcp-client " + clientPid + ":" + clientCtd;
                int childExitCode; string detail;
                if (!Platform.Launcher.RelaunchWithStdio(exe, childArgs, clientPid,
                        delegate(int pid) {
                            McpLauncher.ReleasePresence();
                            McpDiag.Log("launcher: started pid " + pid + " (" + exe + "), waiting for it" + (clientPid > 0 ? " and for the client pid " + clientPid : ""));
                        }, out childExitCode, out detail)) {
                    McpDiag.Log("launcher: start of " + exe + " failed (" + (detail ?? "?") + ") - serving directly");
                    // False means the launch failed or threw, and exitCode stays 1; the caller
                    // then serves in this process.
                    return false;
                }
                // On success, the child's exit code becomes this call's result.
                exitCode = childExitCode;
                return true;
            } catch (System.Exception ex) { McpDiag.Ex("mcp-launcher-core", ex); return false; }
        }

        // OS pid of the local process owning the peer's endpoint; -1 without a peer.
        internal static int OwnerPidOfPeer(System.Net.IPEndPoint peer) {
            // Delegates directly to Platform.Ports; no lookup is made for a null peer.
            if (peer == null) return -1;
            return Platform.Ports.OwnerPidOfLocalEndpoint(peer);
        }

        // Secrets go through the app's platform secret store.
        internal static byte[] Protect(byte[] plain) => Platform.Current.Secrets.Protect(plain);
        internal static byte[] Unprotect(byte[] blob) => Platform.Current.Secrets.Unprotect(blob);
    }
}
