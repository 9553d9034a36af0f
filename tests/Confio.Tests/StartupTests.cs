/*
 * Tests how BuildServiceProviderWithConfigurationFile, its async form and AddConfigurationFile
 * bind a TOML file into options and IConfiguration, with one or several contexts and with extra
 * sources added by the configure callback. They check which ConfigurationFile instances a provider
 * disposes. They also check how cancellation, a null or read-only service collection, malformed
 * TOML and a duplicate section name fail. A failed start must dispose what it built and report a
 * cleanup that throws through the Confio event source. A failing hosted start must leave the
 * sources of the host's configuration undisposed.
 */
using System.Diagnostics.Tracing;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Confio.Tests;

public sealed class StartupTests : FileTests
{
    /// <summary>
    /// Sample file covering scalars, the renamed key display_name, arrays, an inline table for a
    /// dictionary, an inline table for a record, and a nested [App.Limits] table whose Timeout and
    /// Day arrive as strings.
    /// </summary>
    private const string App = """
        [App]
        Name = "demo"
        Port = 8080
        display_name = "Demo"
        Hosts = ["a", "b"]
        Ports = [1, 2, 3]
        Weights = { x = 1, y = 2 }
        Primary = { Host = "db", Port = 5432 }
        [App.Limits]
        Timeout = "00:00:30"
        Day = "Friday"
        Ratio = 0.5
        """;

    [Fact]
    public void OneContext_BindsTheFileToOptionsAndConfiguration_WithTheCallbacksSources()
    {
        // The configure callback adds an in-memory source, which must sit beside the file in the
        // same IConfiguration.
        using var provider = new ServiceCollection().BuildServiceProviderWithConfigurationFile(SampleContext.App, "test", Write(App),
            configure: (_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Extra"] = "composed" }));

        var app = provider.GetRequiredService<IOptions<AppSettings>>().Value;
        Assert.Equal(("demo", 8080, "Demo"), (app.Name, app.Port, app.DisplayName));
        Assert.Equal((TimeSpan.FromSeconds(30), DayOfWeek.Friday, 0.5), (app.Limits!.Timeout, app.Limits.Day, app.Limits.Ratio));
        Assert.Equal(["a", "b"], app.Hosts!);
        Assert.Equal([1, 2, 3], app.Ports!);
        Assert.Equal(new Dictionary<string, int> { ["x"] = 1, ["y"] = 2 }, app.Weights);
        Assert.Equal(new Endpoint("db", 5432), app.Primary);
        var configuration = provider.GetRequiredService<IConfiguration>();
        // Arrays and nested tables flatten to colon paths with zero-based indexes, so the second
        // host, "b", is App:Hosts:1.
        Assert.Equal(("demo", "b", "5432", "composed"), (configuration["App:Name"], configuration["App:Hosts:1"], configuration["App:Primary:Port"], configuration["Extra"]));
    }

    [Fact]
    public void SeveralContexts_BindTheSectionsOfEach()
    {
        // Each context declares its own section, and both bind from one file.
        using var provider = new ServiceCollection().BuildServiceProviderWithConfigurationFile(
            [SampleContext.App, new SampleContext(new SettingsDeclaration<Credentials>("Login"))], "test", Write(App + "\n[Login]\nToken = \"t\"\n"));

        Assert.Equal("demo", provider.GetRequiredService<IOptions<AppSettings>>().Value.Name);
        Assert.Equal("t", provider.GetRequiredService<IOptions<Credentials>>().Value.Token);
    }

    [Fact]
    public void ASectionDeclaredTwice_Fails()
    {
        // App and app count as the same section, so declaring it in two contexts fails with the
        // second spelling quoted in the message.
        var error = Assert.Throws<InvalidOperationException>(() => new ServiceCollection().BuildServiceProviderWithConfigurationFile(
            [SampleContext.App, new SampleContext(new SettingsDeclaration<Credentials>("app"))], "test", Settings));
        Assert.Contains("'app'", error.Message);
    }

    [Fact]
    public async Task ACallersFile_StaysUndisposed_WhileAFileTheStartBuilt_IsDisposedWithTheProvider()
    {
        using var file = new ConfigurationFile([SampleContext.Secrets], "test", Settings, Key);
        // A provider built from a file the caller made must not dispose it, sync or async; the
        // Save that follows proves the file is still open.
        new ServiceCollection().BuildServiceProviderWithConfigurationFile(file).Dispose();
        await (await new ServiceCollection().BuildServiceProviderWithConfigurationFileAsync(file)).DisposeAsync();
        file.Save(new Credentials { Token = "still open" });

        // Here the start builds the file itself, so disposing the provider disposes the file too.
        var provider = new ServiceCollection().BuildServiceProviderWithConfigurationFile(SampleContext.Secrets, "test", Settings, Key);
        var owned = provider.GetRequiredService<ConfigurationFile>();
        provider.Dispose();
        Assert.Throws<ObjectDisposedException>(() => owned.Save(new Credentials()));
    }

    [Fact]
    public async Task TheAsyncStart_BindsTheFile_AndHonoursTheToken()
    {
        await using var provider = await new ServiceCollection().BuildServiceProviderWithConfigurationFileAsync(SampleContext.App, "test", Write(App));
        Assert.Equal(8080, provider.GetRequiredService<IOptions<AppSettings>>().Value.Port);

        var configuration = new ConfigurationManager();
        var source = new TrackedSource();
        ((IConfigurationBuilder)configuration).Add(source);
        // An already cancelled token makes the async start throw, and the source of the passed
        // configuration must end up disposed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ServiceCollection().BuildServiceProviderWithConfigurationFileAsync(
            SampleContext.App, "test", Settings, configuration: configuration, cancellationToken: new CancellationToken(true)));
        Assert.True(source.Disposed);
    }

    [Fact]
    public void AnUnusableServiceCollection_Fails()
    {
        // A null collection fails with ArgumentNullException, and a read-only one with
        // InvalidOperationException.
        Assert.Throws<ArgumentNullException>(() => ((IServiceCollection)null!).BuildServiceProviderWithConfigurationFile(SampleContext.App, "test", Settings));
        var services = new ServiceCollection();
        services.MakeReadOnly();
        Assert.Throws<InvalidOperationException>(() => services.BuildServiceProviderWithConfigurationFile(SampleContext.App, "test", Settings));
    }

    [Fact]
    public void MalformedToml_FailsWithItsLineAndColumn()
    {
        var error = Assert.Throws<InvalidDataException>(() => new ServiceCollection().BuildServiceProviderWithConfigurationFile(
            SampleContext.App, "test", Write("[App]\nName = = 1\n")));
        Assert.Contains("line 2, column 8", error.Message);
    }

    /// <summary>
    /// Three ways for the start to fail, each run through both the sync and the async start.
    /// </summary>
    public static TheoryData<string, bool> Failures => new()
    {
        { "IConfiguration registered before", false }, { "IConfiguration registered before", true },
        { "callback replaces IConfiguration", false }, { "callback replaces IConfiguration", true },
        { "callback replaces the file", false }, { "callback replaces the file", true },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public async Task AFailedStart_DisposesWhatItMade_AndLogsACleanupThatThrows(string failure, bool async)
    {
        using var listener = new CleanupListener();
        var services = new ServiceCollection();
        if (failure == "IConfiguration registered before") services.AddSingleton<IConfiguration>(new ConfigurationManager());
        var configuration = new ConfigurationManager();
        // This source throws when disposed, so the start's cleanup hits a failure; the start must
        // still surface an InvalidOperationException and log the cleanup error.
        var source = new TrackedSource(failDispose: true);
        ((IConfigurationBuilder)configuration).Add(source);
        ConfigurationFile? owned = null;
        using var other = new ConfigurationFile([SampleContext.Secrets], "test", Settings, Key);
        void Configure(IServiceCollection services, ConfigurationManager manager)
        {
            // Calls the registered factory with a null provider to capture the ConfigurationFile
            // this start created, so its disposal can be checked afterwards.
            owned = (ConfigurationFile)services.Single(item => item.ServiceType == typeof(ConfigurationFile)).ImplementationFactory!(null!);
            if (failure == "callback replaces IConfiguration") services.AddSingleton<IConfiguration>(manager);
            // Registers a second ConfigurationFile beside the one the start made.
            if (failure == "callback replaces the file") services.AddSingleton(other);
        }

        await Assert.ThrowsAsync<InvalidOperationException>(async () => await (async
            ? services.BuildServiceProviderWithConfigurationFileAsync(SampleContext.Secrets, "test", Settings, Key, configuration: configuration, configure: Configure)
            : Task.FromResult(services.BuildServiceProviderWithConfigurationFile(SampleContext.Secrets, "test", Settings, Key, configuration: configuration, configure: Configure))));

        Assert.True(source.Disposed);
        // CleanupFailed must carry exactly this type name as its first payload item, because
        // Contains on the list compares whole items.
        Assert.Contains("InvalidOperationException", listener.Logged);
        // When IConfiguration was registered beforehand the callback may not run and owned stays
        // null; otherwise the file the start built must be disposed.
        if (owned is not null) Assert.Throws<ObjectDisposedException>(() => owned.Save(new Credentials()));
    }

    [Fact]
    public void TheHostedStart_AddsTheFileToTheHostsConfiguration_AndAFailureLeavesItUndisposed()
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        // Adds the file to the builder's own configuration before Build is called.
        builder.Services.AddConfigurationFile(builder.Configuration, SampleContext.App, "test", Write(App));
        using (var host = builder.Build())
        {
            Assert.Equal("demo", host.Services.GetRequiredService<IOptions<AppSettings>>().Value.Name);
            // The raw file key display_name is visible in the host's IConfiguration.
            Assert.Equal("Demo", host.Services.GetRequiredService<IConfiguration>()["App:display_name"]);
        }

        var failing = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        var source = new TrackedSource();
        ((IConfigurationBuilder)failing.Configuration).Add(source);
        // Writes a protected value that fails authentication under Key.
        Write("Credentials = \"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\"");
        Assert.Throws<AuthenticationTagMismatchException>(() => failing.Services.AddConfigurationFile(failing.Configuration, SampleContext.Secrets, "test", Settings, Key));
        // A failed AddConfigurationFile must leave the sources of the builder's configuration
        // undisposed.
        Assert.False(source.Disposed);
    }

    private sealed class CleanupListener : EventListener
    {
        public List<string> Logged { get; } = [];

        protected override void OnEventSourceCreated(EventSource source)
        {
            // Enables only Warning and more severe events, and only from the Confio source.
            if (source.Name == "Confio") EnableEvents(source, EventLevel.Warning);
        }

        protected override void OnEventWritten(EventWrittenEventArgs data)
        {
            // Keeps the first payload item of each CleanupFailed event.
            if (data.EventName == "CleanupFailed") Logged.Add((string)data.Payload![0]!);
        }
    }
}
