using System.Collections.Generic;
using System.IO;
using LanveTix;
using Xunit;

public class CatalogTests
{
    [Fact]
    public void LauncherListMustBeTheThreeOfficialFiles()
    {
        var catalog = new ReleaseCatalog();
        Assert.Throws<InvalidDataException>(() => GuideCore.ValidateCatalog(catalog));
    }
}
