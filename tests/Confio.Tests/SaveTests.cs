/*
 * Tests that saving a settings object through ConfigurationFile rewrites only its own section,
 * shows the change in IConfiguration at once and survives a fresh start. Protected sections are
 * written as encrypted text that only the right key and section name can read back. A caller's
 * protector is reached only through its async members. Other tests cover saving an undeclared or
 * undescribed type, passing a key together with a protector, and a save that has to wait for a
 * locked file.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Confio.Tests;

public sealed class SaveTests : FileTests
{
    /// <summary>
    /// Context that declares the plain App section and the protected Credentials section together,
    /// so one file can save either type.
    /// </summary>
    private static readonly SampleContext Both = new(new SettingsDeclaration<AppSettings>("App"), new SettingsDeclaration<Credentials>("Credentials", isProtected: true));

    [Fact]
    public void Save_WritesTheSection_KeepsTheOthers_AndShowsItInConfigurationAtOnce()
    {
        // Seeds an unrelated section so the test can confirm that Save rewrites only App and
        // leaves [Other] in place.
        Write("[Other]\nKept = true\n");
        var saved = new AppSettings
        {
            Name = "saved", Port = 1, DisplayName = "Saved", Limits = new() { Timeout = TimeSpan.FromMinutes(2), Day = DayOfWeek.Monday, Ratio = 0.1 },
            Hosts = ["h"], Ports = [7, 8], Weights = new() { ["w"] = 3 }, Primary = new("p", 9),
        };
        // The first provider is disposed before the reread, so the second start has to get every
        // value from the file on disk.
        using (var provider = new ServiceCollection().BuildServiceProviderWithConfigurationFile(SampleContext.App, "test", Settings))
        {
            provider.GetRequiredService<ConfigurationFile>().Save(saved);
            // Read straight after Save with no restart; the value appears under its file key
            // display_name, not under the property name.
            Assert.Equal("Saved", provider.GetRequiredService<IConfiguration>()["App:display_name"]);
        }

        using var reread = new ServiceCollection().BuildServiceProviderWithConfigurationFile(SampleContext.App, "test", Settings);
        var app = reread.GetRequiredService<IOptions<AppSettings>>().Value;
        Assert.Equal(("saved", 1, "Saved", new Endpoint("p", 9)), (app.Name, app.Port, app.DisplayName, app.Primary));
        Assert.Equal((TimeSpan.FromMinutes(2), DayOfWeek.Monday, 0.1), (app.Limits!.Timeout, app.Limits.Day, app.Limits.Ratio));
        Assert.Equal(["h"], app.Hosts!);
        Assert.Equal([7, 8], app.Ports!);
        Assert.Equal(3, app.Weights!["w"]);
        // The untouched section survives the rewrite, and its TOML boolean comes back as the
        // string True.
        Assert.Equal("True", reread.GetRequiredService<IConfiguration>()["Other:Kept"]);
    }

    [Fact]
    public async Task AProtectedSection_IsSavedEncrypted_AndReadBackWithTheKey()
    {
        // Saving under Key writes Credentials encrypted, and the file is disposed before its text
        // is read.
        using (var file = new ConfigurationFile([Both], "test", Settings, Key)) await file.SaveAsync(new Credentials { Token = "secret-token" });

        var text = File.ReadAllText(Settings);
        Assert.DoesNotContain("secret-token", text);
        // The whole file must be one top-level line holding a quoted Base64 string, so neither a
        // [Credentials] table nor the plaintext remains.
        Assert.Matches("^Credentials = \"[A-Za-z0-9+/=]+\"\n$", text);
        using var provider = new ServiceCollection().BuildServiceProviderWithConfigurationFile(Both, "test", Settings, Key);
        Assert.Equal("secret-token", provider.GetRequiredService<IOptions<Credentials>>().Value.Token);
    }

    [Fact]
    public async Task ACallersProtector_IsUsedThroughItsAsyncMembers_ByTheAsyncStartAndSaveAsync()
    {
        var protector = new ReversingProtector();
        // No key is given, so the file has to go through the caller's protector.
        await using (var provider = await new ServiceCollection().BuildServiceProviderWithConfigurationFileAsync(Both, "test", Settings, protector: protector))
            await provider.GetRequiredService<ConfigurationFile>().SaveAsync(new Credentials { Token = "abc" });
        await using (var provider = await new ServiceCollection().BuildServiceProviderWithConfigurationFileAsync(Both, "test", Settings, protector: protector))
            Assert.Equal("abc", provider.GetRequiredService<IOptions<Credentials>>().Value.Token);

        // One async protect on save and one async unprotect on start are expected, each with the
        // section name as purpose; any sync call would also appear in this list.
        Assert.Equal(["ProtectAsync Credentials", "UnprotectAsync Credentials"], protector.Calls);
    }

    [Fact]
    public void AWrongKey_OrACiphertextMovedToAnotherSection_FailsToDecrypt()
    {
        using (var file = new ConfigurationFile([Both], "test", Settings, Key)) file.Save(new Credentials { Token = "t" });
        // A key of the same length with its bytes reversed must not decrypt the value.
        var wrongKey = Key.Reverse().ToArray();
        Assert.ThrowsAny<CryptographicException>(() => new ServiceCollection().BuildServiceProviderWithConfigurationFile(Both, "test", Settings, wrongKey));

        // Renaming the section moves the same ciphertext under Backup, and the start must still
        // fail with the right key, so the value is bound to its section name.
        File.WriteAllText(Settings, File.ReadAllText(Settings).Replace("Credentials", "Backup"));
        var moved = new SampleContext(new SettingsDeclaration<Credentials>("Backup", isProtected: true));
        Assert.ThrowsAny<CryptographicException>(() => new ServiceCollection().BuildServiceProviderWithConfigurationFile(moved, "test", Settings, Key));
    }

    [Fact]
    public void SavingWhatNoContextDeclaresOrDescribes_AndAKeyWithAProtector_Fail()
    {
        using var file = new ConfigurationFile([Both], "test", Settings, Key);
        // A type that no context declares fails, and the message names that type.
        Assert.Contains("Unknown", Assert.Throws<InvalidOperationException>(() => file.Save(new Unknown())).Message);
        using var undescribed = new ConfigurationFile([new SampleContext(new SettingsDeclaration<Unknown>("Unknown"))], "test", Settings);
        // A declared type that nothing describes fails with its full type name in the message.
        Assert.Contains("Confio.Tests.Unknown", Assert.Throws<InvalidOperationException>(() => undescribed.Save(new Unknown())).Message);
        // A key and a protector together are rejected when the file is constructed.
        Assert.Throws<ArgumentException>(() => new ConfigurationFile([Both], "test", Settings, Key, new ReversingProtector()));
    }

    [Fact]
    public async Task Save_WaitsWhileTheFileIsLocked()
    {
        using var file = new ConfigurationFile([Both], "test", Settings);
        Task saving;
        // FileShare.None holds the file exclusively until this block ends, and FileMode.Create
        // also empties it.
        using (new FileStream(Settings, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            saving = file.SaveAsync(new AppSettings { Name = "late" });
            // After 300 ms the save must still be pending, which shows it waits for the lock
            // instead of failing.
            await Task.Delay(300);
            Assert.False(saving.IsCompleted);
        }

        // Once the stream is closed, the pending save finishes and writes the value.
        await saving;
        Assert.Contains("late", File.ReadAllText(Settings));
    }

    /// <summary>A caller's protector that records which members the file uses.</summary>
    private sealed class ReversingProtector : IConfigurationProtector
    {
        public List<string> Calls { get; } = [];

        public byte[] Protect(byte[] plaintext, string purpose) => Record("Protect", purpose, plaintext);

        public byte[] Unprotect(byte[] ciphertext, string purpose) => Record("Unprotect", purpose, ciphertext);

        public Task<byte[]> ProtectAsync(byte[] plaintext, string purpose, CancellationToken cancellationToken = default) =>
            Task.FromResult(Record("ProtectAsync", purpose, plaintext));

        public Task<byte[]> UnprotectAsync(byte[] ciphertext, string purpose, CancellationToken cancellationToken = default) =>
            Task.FromResult(Record("UnprotectAsync", purpose, ciphertext));

        /// <summary>
        /// Reversing the bytes is its own inverse, so Unprotect undoes Protect while the stored
        /// bytes still differ from the plaintext.
        /// </summary>
        private byte[] Record(string member, string purpose, byte[] data)
        {
            // Records the member and the purpose so the test can assert which path ran.
            Calls.Add(member + " " + purpose);
            return data.Reverse().ToArray();
        }
    }
}
