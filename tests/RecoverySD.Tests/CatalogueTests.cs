using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace RecoverySD.Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void ShippedCatalogueGivesTheProductItsItemsAndTheirActions()
        {
            // Read as MainWindow.Window_Loaded reads it.
            var doc = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "products.xml"));
            var product = doc.Root.Descendants("Product").Single();
            var items = product.Descendants("Item").Select(el =>
            {
                var item = new ProductItem(el);
                item.LoadActions(doc.Root.Descendants("Application")
                    .FirstOrDefault(xml => xml.Attribute("UUID").Value == el.Attribute("UUID").Value));
                return item;
            }).ToList();

            Assert.Equal("Triumph-LS", product.Element("Name").Value);
            Assert.Equal("Triumph-LS.png", product.Element("Image").Value);
            Assert.Collection(items,
                system =>
                {
                    Assert.Equal(("System", 1, AppDestination.SDroot), (system.Name, system.Order, system.Destination));
                    Assert.Equal(new[] { "system.zip" }, system.Exclude);
                    Assert.Equal(new[] { ActionFunction.PrepareSD, ActionFunction.UnzipAll },
                        system.PreInstall.OrderBy(x => x.Order).Select(x => x.Function));
                    Assert.Empty(system.Install);
                },
                firmware =>
                {
                    Assert.Equal(("Firmware", 2, AppDestination.InstallDir), (firmware.Name, firmware.Order, firmware.Destination));
                    Assert.Null(firmware.Exclude);
                    var split = Assert.Single(firmware.PreInstall);
                    Assert.Equal(ActionFunction.SplitFirmware, split.Function);
                    Assert.Equal(("boot.bin", "main.bin"), (split.Parameters["Boot"], split.Parameters["Main"]));
                    Assert.Equal(ActionFunction.CopyAll, Assert.Single(firmware.Install).Function);
                });
            Assert.NotEqual(items[0].UUID, items[1].UUID);
        }
    }
}
