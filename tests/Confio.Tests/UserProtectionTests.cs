/*
 * Exercises the default protection used when neither a key nor a protector is given. The first
 * save, sync or async, stores a key in the keyring under the application id, and a later start
 * reads the section back with that key. An id with no stored key fails to read and must not create
 * one. The secret-tool command lists keyring entries so the tests can check what the keyring
 * holds.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Confio.Tests;

/// <summary>Default protection against the Secret Service of the session's gnome-keyring.</summary>
public sealed class UserProtectionTests : FileTests
{
    /// <summary>
    /// A fresh id for each test instance keeps every test's keyring entry apart from the others and
    /// from earlier runs.
    /// </summary>
    private readonly string _applicationId = "confio-test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void TheFirstSave_CreatesTheKeyInTheKeyring_AndANewFileReadsTheSectionBack()
    {
        using (var file = new ConfigurationFile([SampleContext.Secrets], _applicationId, Settings)) file.Save(new Credentials { Token = "sync" });

        Assert.Contains("attribute.account = " + _applicationId, KeyringEntries(_applicationId));
        using var provider = new ServiceCollection().BuildServiceProviderWithConfigurationFile(SampleContext.Secrets, _applicationId, Settings);
        Assert.Equal("sync", provider.GetRequiredService<IOptions<Credentials>>().Value.Token);
    }

    [Fact]
    public async Task TheAsyncPath_CreatesTheKey_AndReadsTheSectionBack()
    {
        using (var file = new ConfigurationFile([SampleContext.Secrets], _applicationId, Settings)) await file.SaveAsync(new Credentials { Token = "async" });

        Assert.Contains("attribute.account = " + _applicationId, KeyringEntries(_applicationId));
        await using var provider = await new ServiceCollection().BuildServiceProviderWithConfigurationFileAsync(SampleContext.Secrets, _applicationId, Settings);
        Assert.Equal("async", provider.GetRequiredService<IOptions<Credentials>>().Value.Token);
    }

    [Fact]
    public async Task ReadingWithoutAKey_FailsAndMakesNone()
    {
        using (var file = new ConfigurationFile([SampleContext.Secrets], _applicationId, Settings)) file.Save(new Credentials { Token = "t" });
        var other = _applicationId + "-other";

        // The other id has no key, so both the sync and the async start fail with a message
        // containing "not found".
        Assert.Contains("not found", Assert.Throws<CryptographicException>(() =>
            new ServiceCollection().BuildServiceProviderWithConfigurationFile(SampleContext.Secrets, other, Settings)).Message);
        Assert.Contains("not found", (await Assert.ThrowsAsync<CryptographicException>(() =>
            new ServiceCollection().BuildServiceProviderWithConfigurationFileAsync(SampleContext.Secrets, other, Settings))).Message);
        // The failed reads must not have created a key for that id.
        Assert.DoesNotContain("attribute.account", KeyringEntries(other));
    }

    private static string KeyringEntries(string applicationId)
    {
        // Searches for entries whose service attribute is Confio.Aes256Gcm.v1 and whose account is
        // the id; --all lists every match together with its attributes.
        using var search = Process.Start(new ProcessStartInfo("secret-tool", ["search", "--all", "service", "Confio.Aes256Gcm.v1", "account", applicationId])
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Both streams are read before waiting for exit, and a search that finds nothing leaves no
        // attribute.account line in the result.
        var output = search.StandardOutput.ReadToEnd() + search.StandardError.ReadToEnd();
        search.WaitForExit();
        return output;
    }
}
