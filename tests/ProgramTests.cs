/*
 * Tests the SelveVik program against a Mono registry kept in a fresh temporary folder, with each
 * test's constructor clearing the keys the program reads and writes. Tests seed ProductId values
 * and run Main with the console redirected, then check its messages and stored Part1 and Part2
 * values, or call GetWindowsProductKey and WMIGetMACAddress directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Win32;
using SelveVik;
using Xunit;

namespace Security.Tests
{
  // Mono keeps HKEY_LOCAL_MACHINE in the folder MONO_REGISTRY_PATH names, read once per process.
  public class ProgramTests
  {
    /// <summary>
    /// The GUID gives each run its own empty store; the field initializer runs before the static
    /// constructor body, so the folder exists before the variable points at it.
    /// </summary>
    private static readonly string Store = Directory.CreateDirectory(
      Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    static ProgramTests()
    {
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
    }

    public ProgramTests()
    {
      foreach (var key in new[] { @"SOFTWARE\Microsoft", @"SOFTWARE\QuavaTec", @"SOFTWARE\Wow6432Node" })
      {
        // Passing false skips a missing key instead of throwing, as happens while the store is
        // still empty.
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
      }
    }

    private static void SetProductId(string key, string productId)
    {
      using (var k = Registry.LocalMachine.CreateSubKey(key))
      {
        // With null the key is still created, only without ProductId, so a test can leave it
        // present but empty.
        if (productId != null)
        {
          k.SetValue("ProductId", productId);
        }
      }
    }

    private static string RunMain()
    {
      var output = new StringWriter();
      Console.SetOut(output);
      // One empty line answers the press-Enter prompt so Main does not wait for input.
      Console.SetIn(new StringReader(Environment.NewLine));
      // Main is not public, so it is looked up with NonPublic.
      typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
        .Invoke(null, new object[] { new string[0] });
      return output.ToString();
    }

    [Fact]
    public void MainStoresBothIdentifiersUnderBothKeys()
    {
      SetProductId(@"SOFTWARE\Microsoft\Windows\CurrentVersion", "00330-80000-00000-AA123");

      var output = RunMain();

      Assert.Contains("RDAuthHelper finished.", output);
      Assert.Contains("press \"Enter\" to continue...", output);
      var part2 = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuavaTec\2PartAuth", "Part2", null);
      Assert.False(string.IsNullOrEmpty((string) part2));
      foreach (var key in new[] { @"SOFTWARE\QuavaTec\2PartAuth", @"SOFTWARE\Wow6432Node\QuavaTec\2PartAuth" })
      {
        // Part1 is the product ID with dashes removed: 00330-80000-00000-AA123 becomes
        // 003308000000000AA123.
        Assert.Equal("003308000000000AA123", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, "Part1", null));
        Assert.Equal(part2, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, "Part2", null));
      }
    }

    [Fact]
    public void ProductKeyComesFromWindowsNtKeyWhenWindowsKeyHasNone()
    {
      SetProductId(@"SOFTWARE\Microsoft\Windows\CurrentVersion", null);
      SetProductId(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "55041-00000-00000-AA442");

      Assert.Equal("550410000000000AA442", Program.GetWindowsProductKey());
    }

    [Fact]
    public void ProductKeyFallsBackToRandomHexWithoutProductId()
    {
      // Here the Windows key does not exist at all, and the NT key's ID is expected to be passed
      // over for 32 random lowercase hex digits.
      SetProductId(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "55041-00000-00000-AA442");

      Assert.Matches("^[0-9a-f]{32}$", Program.GetWindowsProductKey());
    }

    [Fact]
    public void MainReportsFailureWhenRegistryCannotBeWritten()
    {
      // A plain file where each key's folder would go makes both writes throw.
      var blocked = new[] { "quavatec", Path.Combine("wow6432node", "quavatec") }
        .Select(p => Path.Combine(Store, "LocalMachine", "software", p)).ToArray();
      foreach (var file in blocked)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "");
      }

      try
      {
        var output = RunMain();

        Assert.Contains("IOException", output);
        Assert.Contains("Unable to add values!  This step failed!", output);
        Assert.DoesNotContain("RDAuthHelper finished.", output);
      }
      finally
      {
        // Runs even when an assertion fails, so later tests can create these keys again.
        Array.ForEach(blocked, File.Delete);
      }
    }

    [Fact]
    public void MacAddressIsOneOfThisMachinesHardwareAddresses()
    {
      // PhysicalAddress.ToString gives uppercase hex with no separators, so WMIGetMACAddress must
      // return that form to match.
      var addresses = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString());

      Assert.Contains(Program.WMIGetMACAddress(), addresses);
    }
  }
}
