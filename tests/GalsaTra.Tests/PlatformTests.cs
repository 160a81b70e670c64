using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

/// <summary>Tests that set the GALSATRA_* folder variables run one at a time.</summary>
[CollectionDefinition("GalsaTra environment", DisableParallelization = true)]
public sealed class GalsaTraEnvironmentCollection { }

[Collection("GalsaTra environment")]
public class PlatformTests
{
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };

    static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "gt-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Sets the four folder variables (null clears them) for the body, then restores them.</summary>
    static void WithSandbox(string? root, Action body, int only = 4)
    {
        var old = new string?[Vars.Length];
        for (int i = 0; i < Vars.Length; i++) old[i] = Environment.GetEnvironmentVariable(Vars[i]);
        try
        {
            for (int i = 0; i < Vars.Length; i++)
                Environment.SetEnvironmentVariable(Vars[i], root == null || i >= only ? null : Path.Combine(root, Vars[i].ToLowerInvariant()));
            body();
        }
        finally
        {
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], old[i]);
        }
    }

    [Fact]
    public void DataFolder_FollowsTheFourSandboxVariables_AllOrNone()
    {
        var root = NewDir();
        WithSandbox(root, () =>
        {
            string userData = Path.Combine(root, "galsatra_user_data_dir");
            Assert.True(AppPaths.IsSandboxMode);
            Assert.Equal(userData, AppPaths.BaseDir);
            Assert.Equal(Path.Combine(userData, "auth.dat"), AppPaths.AuthDatFile);
        });
        // Only two of the four set: refused rather than mixing sandbox and home folders.
        WithSandbox(root, () =>
        {
            var ex = Assert.Throws<InvalidOperationException>(() => AppPaths.BaseDir);
            Assert.Contains("ERR_SANDBOX_INCOMPLETE", ex.Message);
        }, only: 2);
        WithSandbox(null, () =>
        {
            Assert.False(AppPaths.IsSandboxMode);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsaTra"),
                AppPaths.BaseDir);
        });
    }

    [Fact]
    public void WriteAtomic_ReplacesTheFile_AndLeavesNoTemporaryBehind()
    {
        var dir = NewDir();
        var file = Path.Combine(dir, "sub", "prefs.json");
        Assert.Null(AppPaths.ReadOrNull(file));
        Assert.True(AppPaths.WriteAtomic(file, "{\"a\":1}"));
        Assert.True(AppPaths.WriteAtomic(file, "{\"a\":2}"));
        Assert.Equal("{\"a\":2}", AppPaths.ReadOrNull(file));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
        Assert.True(AppPaths.DeleteIfExists(file));
        Assert.Null(AppPaths.ReadOrNull(file));
    }

    [Fact]
    public void SecondStart_WithTheSameDataFolder_IsToldAnInstanceRuns_AndItsMessageReachesTheFirst()
    {
        var root = NewDir();
        WithSandbox(root, () =>
        {
            string name = "t" + Guid.NewGuid().ToString("N")[..8];
            using var first = Platform.Current.CreateSingleInstance(name);
            Assert.True(first.TryAcquire());
            var got = new List<string>();
            using var arrived = new ManualResetEventSlim();
            Assert.True(first.StartListening(m => { lock (got) got.Add(m); arrived.Set(); }));

            using (var second = Platform.Current.CreateSingleInstance(name))
            {
                Assert.False(second.TryAcquire());
                Assert.Equal(SingleInstanceFailure.HeldByOther, ((UnixLockSingleInstance)second).Failure);
                Assert.True(second.SignalPrimary("activate", 1500));
            }
            Assert.True(arrived.Wait(5000));
            lock (got) Assert.Equal(new[] { "activate" }, got);

            first.Dispose();
            using var third = Platform.Current.CreateSingleInstance(name);
            Assert.True(third.TryAcquire());
        });
    }

    [Fact]
    public void Settings_WrittenThroughTheJsonStore_ReadBackAfterARestart()
    {
        var file = Path.Combine(NewDir(), "settings.json");
        var store = new JsonSettingsStore(file);
        Assert.Null(store.GetString(@"Capacity\Sharing", "enabled"));
        Assert.True(store.SetString(@"Capacity\Sharing", "enabled", "1"));
        store.SetString("Workload", "diagnostics", "0");

        var reopened = new JsonSettingsStore(file);
        // Key paths match whatever the separator and letter case.
        Assert.Equal("1", reopened.GetString("capacity/sharing", "ENABLED"));
        Assert.Equal("0", reopened.GetString("Workload", "diagnostics"));
    }

    [Fact]
    public void OnThisHost_TheProbesReportNothing_InsteadOfFailing()
    {
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) return;
        using var w = Platform.CreateWorkloadProbe();
        Assert.False(w.Supported);
        var list = new List<WorkloadProcEntry> { new WorkloadProcEntry() };
        Assert.False(w.Snapshot(list));
        Assert.Empty(list);
        using var c = Platform.CreateCapacityProbe();
        Assert.False(c.Supported);
    }

    /// <summary>An in-memory keychain answering OSStatus codes; Unavailable makes every call answer it.</summary>
    sealed class FakeKeychain : IKeychainCalls
    {
        public readonly Dictionary<bool, byte[]> Items = new();
        public int Unavailable;
        public int Read(string service, string account, bool dataProtection, out byte[] data)
        {
            data = null!;
            if (Unavailable != 0) return Unavailable;
            if (!Items.TryGetValue(dataProtection, out var d)) return MacSecretStore.errSecItemNotFound;
            data = (byte[])d.Clone();
            return 0;
        }
        public int Add(string service, string account, bool dataProtection, bool withAccessible, byte[] key)
        {
            if (Unavailable != 0) return Unavailable;
            if (Items.ContainsKey(dataProtection)) return MacSecretStore.errSecDuplicateItem;
            Items[dataProtection] = (byte[])key.Clone();
            return 0;
        }
        public int Update(string service, string account, bool dataProtection, byte[] key) { Items[dataProtection] = key; return 0; }
        public int Delete(string service, string account, bool dataProtection) => Items.Remove(dataProtection) ? 0 : MacSecretStore.errSecItemNotFound;
    }

    [Fact]
    public void MacSecrets_UseTheKeychainKey_AndFallBackToTheFileKeyOnlyWhenUnavailableAndAllowed()
    {
        var secret = new byte[] { 1, 2, 3, 4, 5 };
        var keychain = new FakeKeychain();
        var store = new MacSecretStore(NewDir(), false, "test.galsatra", keychain);
        var blob = store.Protect(secret);
        Assert.Equal("SNK1", System.Text.Encoding.ASCII.GetString(blob, 0, 4));
        Assert.Equal(4 + 12 + 16 + secret.Length, blob.Length);
        // A second store (the next start) finds the same key in the keychain.
        Assert.Equal(secret, new MacSecretStore(NewDir(), false, "test.galsatra", keychain).Unprotect(blob));
        blob[^1] ^= 0xFF;
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => store.Unprotect(blob));

        // Keychain unavailable (-25308): refused without the fallback, file key with it.
        var locked = new FakeKeychain { Unavailable = MacSecretStore.errSecInteractionNotAllowed };
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(
            () => new MacSecretStore(NewDir(), false, "test.galsatra", locked).Protect(secret));
        var dir = NewDir();
        var fileBlob = new MacSecretStore(dir, true, "test.galsatra", locked).Protect(secret);
        Assert.Equal("SNF1", System.Text.Encoding.ASCII.GetString(fileBlob, 0, 4));
        Assert.Equal(secret, new MacSecretStore(dir, true, "test.galsatra", locked).Unprotect(fileBlob));

        // Any other keychain error never falls back to the file key.
        var denied = new FakeKeychain { Unavailable = MacSecretStore.errSecAuthFailed };
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(
            () => new MacSecretStore(NewDir(), true, "test.galsatra", denied).Protect(secret));
    }
}
