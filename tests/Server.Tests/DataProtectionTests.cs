using System.Xml.Linq;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Server.Tests;

public class DataProtectionTests
{
    [Fact]
    public void DataProtectionKeepsItsKeysInTheRepository()
    {
        using var server = TestServer.Container();
        // The cast throws unless the provider is Autofac's; its root scope is the container
        // AddAutofacDataProtection takes.
        var container = (IContainer)((AutofacServiceProvider)server.Services).LifetimeScope;
        var services = new ServiceCollection();

        services.AddAutofacDataProtection(container);

        var options = services.BuildServiceProvider().GetRequiredService<IOptions<KeyManagementOptions>>().Value;
        Assert.IsType<XmlElementRepository>(options.XmlRepository);
    }

    [Fact]
    public void RepositoryDropsKeysItCannotReadAndRefusesUnsafeNames()
    {
        using var server = TestServer.Container();
        var repository = server.Services.GetRequiredService<XmlElementRepository>();
        string keysDir = Path.Combine(server.DataDir, "Keys");

        Assert.Empty(repository.GetAllElements());

        Directory.CreateDirectory(keysDir);
        // A .dat file that is not key XML is deleted; other extensions and folders named .dat are
        // left alone.
        File.WriteAllText(Path.Combine(keysDir, "broken.dat"), "not a key");
        File.WriteAllText(Path.Combine(keysDir, "readme.txt"), "kept");
        Directory.CreateDirectory(Path.Combine(keysDir, "old.dat"));
        Assert.Empty(repository.GetAllElements());
        Assert.Equal([Path.Combine(keysDir, "readme.txt")], Directory.GetFiles(keysDir));
        Assert.True(Directory.Exists(Path.Combine(keysDir, "old.dat")));

        // A name that would leave the Keys folder throws, and no .dat file is written anywhere
        // under the data folder.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../outside"));
        Assert.Empty(Directory.GetFiles(server.DataDir, "*.dat", SearchOption.AllDirectories));
    }
}
