using System;
using Microsoft.Win32;
using System.Management;

// ReSharper disable InconsistentNaming

namespace SelveVik
{
  internal class Program
  {
    private static void Main(string[] args)
    {
      // Either identifier falls back to a random value, so two runs on one machine can store
      // different values.
      var product = GetWindowsProductKey();
      var mac = WMIGetMACAddress();
      if (!CreateValues(product, mac))
      {
        Console.WriteLine();
        Console.WriteLine("Unable to add values!  This step failed!");
      }
      else
      {
        Console.WriteLine("RDAuthHelper finished.");
      }
      Console.WriteLine("press \"Enter\" to continue...");
      Console.ReadLine();
    }

    public static bool CreateValues(string product, string mac)
    {
      var bReturn = false;

      try
      {
        var lmRegKey = Registry.LocalMachine;
        // Writing under LocalMachine normally needs administrator rights; without them this throws
        // and the outer catch makes the method return false.
        var companyKey = lmRegKey.CreateSubKey(@"SOFTWARE\QuavaTec");
        if (companyKey != null)
        {
          var authKey = companyKey.CreateSubKey(@"2PartAuth");
          if (authKey != null)
          {
            authKey.SetValue("Part1", product, RegistryValueKind.String);
            authKey.SetValue("Part2", mac, RegistryValueKind.String);
            authKey.Close();
            bReturn = true;
          }

          companyKey.Close();
        }

        // 64 bit systems get the value store in a different location as well
        try
        {
          // CreateSubKey may throw here without access to this path; the inner catch keeps that
          // from discarding the result of the first write.
          companyKey = lmRegKey.CreateSubKey(@"SOFTWARE\Wow6432Node\QuavaTec");
          if (companyKey != null)
          {
            var authKey = companyKey.CreateSubKey(@"2PartAuth");
            if (authKey != null)
            {
              authKey.SetValue("Part1", product, RegistryValueKind.String);
              authKey.SetValue("Part2", mac, RegistryValueKind.String);
              authKey.Close();
              // Success from either location sets the result to true, so the method reports
              // failure only when neither key could be written.
              bReturn = true;
            }

            companyKey.Close();
          }
        }
        catch (Exception)
        {
          // might throw an exception but we really dont care because on 32 bit systems this wont exist.
        }
        lmRegKey.Close();
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.ToString());
      }

      return bReturn;
    }

    public static string GetWindowsProductKey()
    {
      // Get the Windows Product ID from the Registery.  This won't always work and can be unreliable so we will generate a unqiue code when that happens.
      try
      {
        var lmRegKey = Registry.LocalMachine;
        var versionKey = lmRegKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion");
        string strProductCode = null;
        if (versionKey != null)
        {
          // A non-string ProductId would make this cast throw, which ends in the generated
          // fallback value.
          strProductCode = (string) versionKey.GetValue("ProductId");
          versionKey.Close();
          // The second location is read only when the first key exists but has no usable value.
          if (String.IsNullOrEmpty(strProductCode))
          {
            // some systems are different then othes
            versionKey = lmRegKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (versionKey != null)
            {
              strProductCode = (string) versionKey.GetValue("ProductId");
              versionKey.Close();
            }
          }
        }

        lmRegKey.Close();
        if (!String.IsNullOrEmpty(strProductCode))
        {
          // need to strip out the "-".  The part will be trimmed but this will make sure the length requirements are met so a lesss secure value is not used.
          return strProductCode.Replace("-", "");
        }
      }
      catch
      {
        // Ignore this for simplisty, then fall through and return something
      }
      // if all else fails generate a unique number
      return Guid.NewGuid().ToString().Replace("-", "");
    }

    public static string WMIGetMACAddress()
    {
      try
      {
        using (var objMc =
          new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled='TRUE'"))
        using (var objMoc = objMc.Get())
        {
          foreach (ManagementObject objMo in objMoc)
          {
            // Only the first adapter that passes the description filter and reports a MAC is used,
            // so the result follows WMI enumeration order.
            try
            {
              // skip VM or filter drivers that don't use a real MAC address
              if (objMo["Description"] != null)
              {
                var sDesc = objMo["Description"].ToString().ToLower();
                if (sDesc.Contains("virtual") || sDesc.Contains("magtek"))
                {
                  continue;
                }
              }

              if (objMo["MacAddress"] != null)
              {
                // A MAC such as 00:1A:2B:3C:4D:5E becomes the 12-character 001A2B3C4D5E.
                return objMo["MacAddress"].ToString().Replace(":", "");
              }
            }
            catch
            {
              // make sure we dont exit out
            }
          }
        }
      }
      catch
      {
        // ignored
      }
      // Reached when no adapter qualifies or the query throws, so a new 32-character hex value is
      // returned on every run.
      return Guid.NewGuid().ToString().Replace("-", "");
    }
  }
}
