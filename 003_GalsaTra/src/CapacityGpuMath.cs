/*
 * Pure helpers that turn GPU engine counter instances and adapter facts into per-GPU utilization
 * and a shared-memory flag. ParseInstance splits instance names into a canonical LUID and an
 * engine key, and Utilization aggregates counter values through it. LuidKey formats adapter LUIDs
 * in the same canonical form, so adapters and counters can be matched by string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra;

// Shared, OS-agnostic GPU-capacity math: pure static functions with no
// process, WMI or syscall side effects.
public static class CapacityGpuMath
{
    // Dedicated VRAM below 1 GiB is reported as SHARED memory (UMA iGPU).
    public const long SharedBelowBytes = 1L << 30;

    // Extract the LUID and the physical/engine index key from a GPU engine
    // instance name:
    //   pid_<pid>_luid_<HIGH>_<LOW>_phys_<P>_eng_<E>_engtype_<Type>
    // The LUID is "<HIGH>_<LOW>" (upper-case hex, "0x" prefixes kept) and the
    // engine key is "<P>_<E>" (P defaults to 0). Keys preceded by a letter are
    // skipped. Returns false when the instance carries no LUID; the engine
    // stays empty when there is no engine index.
    public static bool ParseInstance(string name, out string luid, out string engine)
    {
        luid = "";
        engine = "";
        if (string.IsNullOrEmpty(name)) return false;
        int l = name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
        if (l < 0) return false;
        int p = l + 5;
        // For "pid_4_luid_0x00000000_0x0000ADC3_phys_0_eng_3_engtype_3D", us is the underscore
        // between the two halves and us2 the one after the low half. The substring taken is
        // therefore both halves, "0x00000000_0x0000ADC3", and the engine becomes "0_3".
        int us = name.IndexOf('_', p);
        if (us < 0) return false;
        int us2 = name.IndexOf('_', us + 1);
        string rawLow = us2 < 0 ? name.Substring(p) : name.Substring(p, us2 - p);
        // A value shorter than five characters or not starting with 0x is rejected as no LUID.
        if (rawLow.Length < 5 || !rawLow.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return false;
        // Upper-casing turns the prefixes into 0X, so they are set back to lower-case 0x to match
        // LuidKey's output, leaving only the hex digits upper-case.
        luid = rawLow.ToUpperInvariant().Replace("0X", "0x");
        string phys = Field(name, "phys_");
        string eng = Field(name, "eng_");
        // A missing phys index defaults to 0, so a name with only "_eng_2" gives engine "0_2".
        if (eng.Length > 0) engine = (phys.Length > 0 ? phys : "0") + "_" + eng;
        return true;
    }

    // Return the leading digit run right after a case-insensitive key that is
    // NOT preceded by a letter. Returns "" when absent.
    private static string Field(string s, string key)
    {
        int from = 0;
        for (;;)
        {
            int i = s.IndexOf(key, from, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            // A match right after a letter belongs to a longer word, so the search resumes past
            // it.
            if (i > 0 && char.IsLetter(s[i - 1])) { from = i + key.Length; continue; }
            int p = i + key.Length;
            int e = p;
            while (e < s.Length && char.IsDigit(s[e])) e++;
            return e > p ? s.Substring(p, e - p) : "";
        }
    }

    // Per engine, the values of all process instances are SUMMED; per GPU
    // LUID the busiest engine (MAX) is reported, capped at 100. Instances
    // without a LUID or engine index and non-finite or negative values are
    // ignored.
    public static Dictionary<string, double> Utilization(
        IEnumerable<KeyValuePair<string, double>> engineInstances)
    {
        var engMax = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var kv in engineInstances)
        {
            if (!ParseInstance(kv.Key, out var luid, out var eng)) continue;
            if (eng.Length == 0) continue;
            double v = kv.Value;
            if (double.IsNaN(v) || double.IsInfinity(v) || v < 0) continue;
            // Two processes at 30 and 25 on engine 0_0 of one LUID sum to 55, and another engine
            // at 70 then sets that LUID to 70. A sum above 100 is capped at 100.
            string k = luid + "|" + eng;
            engMax.TryGetValue(k, out var old);
            engMax[k] = old + v;
        }
        var sum = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var kv in engMax)
        {
            // The LUID contains underscores but never a pipe, so the first pipe separates it from
            // the engine key.
            string luid = kv.Key.Substring(0, kv.Key.IndexOf('|'));
            sum.TryGetValue(luid, out var vv);
            sum[luid] = Math.Min(100d, Math.Max(vv, kv.Value));
        }
        return sum;
    }

    // Canonical LUID key from the two int32 halves of an LUID struct: high is
    // SIGNED, so format it as UNSIGNED 8-hex
    // -> 0x00000000_0x0000ADC3, matching the instance LUID's canonical form.
    public static string LuidKey(int high, uint low)
        => "0x" + ((uint)high).ToString("X8", CultureInfo.InvariantCulture) + "_0x" + low.ToString("X8", CultureInfo.InvariantCulture);

    // UMA vs dedicated classifier.
    // An Intel adapter (0x8086) with a known name that is not an Arc card is
    // treated as shared. An AMD adapter (0x1002) with the generic integrated
    // name "AMD Radeon(TM) Graphics" / "AMD Radeon Graphics" is shared too.
    // Otherwise dedicated VRAM below 1 GiB is the UMA signal.
    public static bool IsSharedMemory(long? dedicatedBytes,
        uint vendorId = 0, string? name = null)
    {
        // Vendor 0x8086 with any non-empty name lacking " Arc" is shared whatever its VRAM. An
        // empty name skips the name rules, so 512 MiB of dedicated memory counts as shared, while
        // 2 GiB or an unknown amount does not.
        string nm = (name ?? "").Trim();
        if (vendorId == 0x8086u && nm.Length > 0
            && nm.IndexOf(" Arc", StringComparison.OrdinalIgnoreCase) < 0)
            return true;
        if (vendorId == 0x1002u)
            if (string.Equals(nm, "AMD Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase)
                || string.Equals(nm, "AMD Radeon Graphics", StringComparison.OrdinalIgnoreCase))
                return true;
        return dedicatedBytes.HasValue && dedicatedBytes.Value < SharedBelowBytes;
    }

}
