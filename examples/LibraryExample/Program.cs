// A few lines each for the shared library (Zenlefen.dll), the patcher's data classes
// (ZenlefenPatcherData.dll) and the resource class (LorroTecProperties.dll).
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using Zenlefen.Logger;
using Zenlefen.Patcher.Data;
using Zenlefen.Probability;
using Zenlefen.Utilities;

static class Program
{
    static void Main()
    {
        // Zenlefen.dll: a list logger, a repeatable random sequence, a normal distribution
        var logger = new QLogger(true, null, null);
        logger.LogWarning("example", "disk is getting full");
        Console.WriteLine(logger.NextMessage);
        Console.WriteLine("QRand(42) starts with " + new QRand(42).NextUlong());
        Console.WriteLine("A draw from N(5, 2): " + new SingleNormalPD(5, 2).GetSample(new Random(1)));

        // ZenlefenPatcherData.dll: a product's live version and a driver rule
        var product = new Product { ProductID = 12, Name = "Arena" };
        product.AddVersion(new VersionInfo { VersionNumber = 100, IsLive = true, IsRunnable = true });
        Console.WriteLine(product + ", live version " + product.LiveVersionNumber(0));
        DriverEnforce rule = DriverEnforce.Parse("NV^GeForce^GreaterOrEqual^nv.dll^10.2^http://drivers.example");
        Console.WriteLine("Driver 10.10 meets the rule: " + rule.MeetsRule("10.10"));

        // LorroTecProperties.dll: its class is internal, so its resources are read by name
        var resources = new ResourceManager("LorroTec.Properties.Resources", Assembly.Load("LorroTecProperties"));
        Console.WriteLine("Image300 is " + ((Bitmap)resources.GetObject("Image300")).Size);
    }
}
