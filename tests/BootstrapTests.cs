// Each test packs the built bootstrap with tools/Packer and starts it under mono, as a user would,
// with BBT_PROTECTED_LOCALAPPDATA_OVERRIDE pointing at a fresh folder.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using JALVILOR.BBTClient.ProtectedBootstrap;
using Xunit;

public sealed class BootstrapTests : IDisposable
{
    /// <summary>
    /// Takes the name of the folder above the test output folder, so for tests/bin/Release/X/ it
    /// yields Release and the bootstrap and client are taken from the same build configuration as
    /// the tests.
    /// </summary>
    private static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    /// <summary>
    /// Four levels up from tests/bin/CONFIG/X/ is the repository root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string BareExe = Path.Combine(Root, "src/bin", Config, "net48/ProtectedBootstrap.exe");
    private static readonly string Client = Path.Combine(Root, "stubs/StandInClient/bin", Config, "net48");
    /// <summary>
    /// Each test gets its own folder under the temp path, which Dispose deletes with everything the
    /// bootstrap wrote there.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bbt-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The cache folder the bootstrap is expected to fill for slot AB12CD, the slot that Packed
    /// always passes to the packer.
    /// </summary>
    private string Slot => Path.Combine(_dir, "BBT/r/AB12CD");
    /// <summary>
    /// Gives an empty string before any log exists, so Contains fails and DoesNotContain passes
    /// instead of throwing.
    /// </summary>
    private string Log => File.Exists(Path.Combine(_dir, "BBT/l/b.log")) ? File.ReadAllText(Path.Combine(_dir, "BBT/l/b.log")) : "";

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// edit runs after the manifest is built from the real files, so a test can change one field
    /// while every hash stays correct; the output is always _dir/BBTClient.exe, so each call
    /// replaces the previous package.
    /// </summary>
    private string Packed(byte[] zip = null, Action<RuntimeManifest> edit = null, string client = null)
    {
        // client is defaulted first because the default zip is built from it.
        client ??= Client; zip ??= Packer.Zip(client);
        var manifest = Packer.Manifest(client, "AB12CD", "test-build", "BBTClient.exe", zip);
        edit?.Invoke(manifest);
        string exe = Path.Combine(_dir, "BBTClient.exe");
        Packer.Pack(BareExe, manifest, zip, exe);
        return exe;
    }

    private int Run(string exe, string args, bool launchFail = false)
    {
        // The exe path is quoted because the temp path may contain spaces.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        psi.Environment["BBT_PROTECTED_LOCALAPPDATA_OVERRIDE"] = _dir;
        // An empty value is set when launchFail is false, so a value inherited from the test
        // runner's environment does not reach the bootstrap.
        psi.Environment["BBT_PROTECTED_TEST_LAUNCH_FAIL"] = launchFail ? "1" : "";
        // A hung bootstrap fails the test after 60 seconds instead of blocking the run.
        using (var p = Process.Start(psi)) { Assert.True(p.WaitForExit(60000), "bootstrap hung"); return p.ExitCode; }
    }

    private void AssertCacheHoldsClient()
    {
        // Each client file must appear byte for byte at the same relative path under Slot, without
        // the zip's client/ prefix; extra files in Slot are not checked.
        foreach (string f in Directory.GetFiles(Client, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(Slot, Path.GetRelativePath(Client, f))));
    }

    [Fact]
    public void ClearCache_RemovesTheSlot()
    {
        string exe = Packed();
        // A first run fills the slot, so the clear has something to remove.
        Assert.Equal(0, Run(exe, "--headless-self-test"));
        Assert.Equal(0, Run(exe, "--clear-cache"));
        Assert.False(Directory.Exists(Slot));
        Assert.Contains("CACHE_CLEARED", Log);
    }

    [Fact]
    public void VerifyOnly_PassesAPackedExe()
    {
        // The upper-case switch only passes if switches are matched regardless of case.
        Assert.Equal(0, Run(Packed(), "--VERIFY-ONLY"));
        Assert.Contains("VERIFY_ONLY_EMBEDDED_OK", Log);
    }

    [Fact]
    public void HeadlessSelfTest_FillsTheCache()
    {
        Assert.Equal(0, Run(Packed(), "--headless-self-test"));
        AssertCacheHoldsClient();
        Assert.Contains("CACHE_EXTRACTED_AND_VERIFIED", Log);
    }

    [Fact]
    public void HeadlessSelfTest_AcceptsDirectoryEntries()
    {
        // Common zip tools write an entry for each folder, as here for an empty one.
        var ms = new MemoryStream();
        ms.Write(Packer.Zip(Client));
        // Update mode appends entries to the finished zip; leaveOpen keeps ms usable for ToArray
        // afterwards.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true)) { zip.CreateEntry("client/BBT Client Engine/"); zip.CreateEntry("client/logs/"); }
        Assert.Equal(0, Run(Packed(ms.ToArray()), "--headless-self-test"));
        AssertCacheHoldsClient();
        Assert.True(Directory.Exists(Path.Combine(Slot, "logs")));
    }

    [Theory]
    [InlineData("--no-launch")]
    [InlineData("--self-test")]
    [InlineData("--ui-test")]
    public void WindowedModes_FillTheCacheWithoutLaunch(string mode)
    {
        Assert.Equal(0, Run(Packed(), mode));
        AssertCacheHoldsClient();
        Assert.DoesNotContain("CLIENT_LAUNCH", Log);
    }

    [Fact]
    public void NoSwitch_StartsTheClient()
    {
        Assert.Equal(0, Run(Packed(), ""));
        Assert.Contains("CLIENT_LAUNCHED", Log);
        // The client starts on its own after the bootstrap exits, so this polls for up to 100 ×
        // 100 ms = 10 s.
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(Slot, "client-started.txt")); i++) Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(Slot, "client-started.txt")));
    }

    [Fact]
    public void UnpackedExe_Gives3()
    {
        // The bare exe has no footer, so reading the package fails with code 3.
        Assert.Equal(3, Run(BareExe, "--headless-self-test"));
    }

    [Fact]
    public void Prepare_ReusesAValidCacheAndRepairsADamagedOne()
    {
        string exe = Packed(), target = Path.Combine(Slot, "BBTClient.exe");
        Assert.Equal(0, Run(exe, "--headless-self-test"));
        Assert.Equal(0, Run(exe, "--headless-self-test"));
        Assert.Contains("CACHE_VALID_REUSE", Log);
        // Same size, other hash: the hash check must catch it.
        byte[] b = File.ReadAllBytes(target); b[b.Length / 2] ^= 1; File.WriteAllBytes(target, b);
        // Verification reports a damaged cache with code 5 and leaves it as it is, so the next run
        // still finds it invalid.
        Assert.Equal(5, Run(exe, "--verify-only"));
        Assert.Equal(0, Run(exe, "--headless-self-test"));
        Assert.Contains("CACHE_INVALID_REPAIR", Log);
        AssertCacheHoldsClient();
        // A missing file, not just a changed one, must also trigger a repair.
        File.Delete(Path.Combine(Slot, "BBT Client Engine/jre/bin/javaw.exe"));
        Assert.Equal(0, Run(exe, "--headless-self-test"));
        AssertCacheHoldsClient();
    }

    [Theory]
    [InlineData(0, 3, 3)]
    [InlineData(48, 5, 3)]
    public void FlippedByte_FailsVerifyAndPrepare(int footerField, int verifyCode, int headlessCode)
    {
        // footerField picks the manifest (0) or payload (48) offset from the footer.
        string exe = Packed();
        byte[] b = File.ReadAllBytes(exe);
        // Offset + 20 lies past the 16-byte IV, inside the ciphertext, so the HMAC tag no longer
        // matches; a manifest flip gives 3 under verify-only, a payload flip gives 5, and neither
        // creates the slot.
        b[BitConverter.ToInt64(b, b.Length - Footer.Size + footerField) + 20] ^= 1;
        File.WriteAllBytes(exe, b);
        Assert.Equal(verifyCode, Run(exe, "--verify-only"));
        Assert.Equal(headlessCode, Run(exe, "--headless-self-test"));
        Assert.False(Directory.Exists(Slot));
    }

    [Theory]
    [InlineData("ab12cd", "BBT Client")]
    [InlineData("AB12CD", "Other Client")]
    public void BadManifest_Gives3(string slot, string product)
    {
        // Only the changed field differs, so code 3 comes from the slot's case or the product
        // name.
        Assert.Equal(3, Run(Packed(edit: m => { m.runtimeSlotId = slot; m.product = product; }), "--headless-self-test"));
    }

    [Theory]
    [InlineData("client/../../../evil.txt", 0)]
    [InlineData("client/link", unchecked((int)0xA1FF0000))]
    [InlineData("other/evil.txt", 0)]
    public void BadZipEntry_Gives3AndWritesNothingOutsideTemp(string name, int attributes)
    {
        // The whole client is there too, so only the bad entry can fail the prepare.
        var ms = new MemoryStream();
        ms.Write(Packer.Zip(Client));
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            // unchecked lets a value above int.MaxValue be written as an int attribute; every bad
            // entry holds the same upward relative path as its text.
            var e = zip.CreateEntry(name); e.ExternalAttributes = attributes;
            using (var w = new StreamWriter(e.Open())) w.Write("../../evil.txt");
        }
        Assert.Equal(3, Run(Packed(ms.ToArray()), "--headless-self-test"));
        Assert.False(Directory.Exists(Slot));
        // Only the log, the packed exe and files under a temporary .x-AB12CD- folder may remain.
        Assert.All(Directory.GetFiles(_dir, "*", SearchOption.AllDirectories), f => Assert.True(f.EndsWith("b.log") || f == Path.Combine(_dir, "BBTClient.exe") || f.Contains("/.x-AB12CD-"), f));
    }

    [Fact]
    public void LaunchFailures_Give6()
    {
        Assert.Equal(6, Run(Packed(), "", launchFail: true));
        Assert.Contains("CLIENT_LAUNCH_FAILED", Log);
        // A client folder holding BBTClient.exe alone, with no JRE.
        string noJre = Path.Combine(_dir, "client-without-jre");
        Directory.CreateDirectory(noJre);
        File.Copy(Path.Combine(Client, "BBTClient.exe"), Path.Combine(noJre, "BBTClient.exe"));
        string exe = Packed(client: noJre);
        // The first run left the full client in the same slot, and clearing it stops that copy
        // from providing the JRE.
        Assert.Equal(0, Run(exe, "--clear-cache"));
        // The log keeps lines from every run, so a single CLIENT_LAUNCH_REQUEST means the first
        // run logged it and this run never got that far.
        Assert.Equal(6, Run(exe, ""));
        // The missing JRE stops Launch before it requests a start.
        Assert.Single(Log.Split('\n'), l => l.Contains("CLIENT_LAUNCH_REQUEST"));
    }
}
