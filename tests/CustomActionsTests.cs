/*
 * Runs the custom actions the way the installer would and checks what they leave behind:
 * properties on a Session, files in a temporary folder, and a value under one current-user
 * registry key. Properties are set on each session through its indexer, and the resulting log is
 * read from redirected console output. Answers to the Yes/No prompt are fed through redirected
 * console input. xUnit builds a fresh instance for each test case, so the constructor's cleanup,
 * the new temporary folder and the output capture apply to every test, and Dispose undoes them
 * afterwards.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace ManicTimeCustomActions
{
   // Run with HOME set to a new folder: the registry and the data folders touched here are its own.
   public class CustomActionsTests : IDisposable
   {
      /// <summary>
      /// StoredDataDirectory reads the DataDirectory value under this key, and the uninstall theory
      /// writes it there.
      /// </summary>
      private const string DataDirectoryKeyPath = @"Software\Oblatix\ManicTime";

      /// <summary>
      /// Every instance gets its own randomly named folder, and Dispose deletes it together with
      /// everything in it.
      /// </summary>
      private readonly string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
      private readonly TextWriter stdout = Console.Out;
      private readonly StringWriter output = new StringWriter();

      // The stand-in session logs to standard output, so the log of each test is caught here.
      public CustomActionsTests()
      {
         // The false argument means a missing key raises no error, so each test starts with no
         // stored data directory.
         Registry.CurrentUser.DeleteSubKeyTree(DataDirectoryKeyPath, false);
         Console.SetOut(output);
      }

      public void Dispose()
      {
         Console.SetOut(stdout);
         Directory.Delete(tempDir, true);
      }

      // Runs an action as the installer would and returns the log so far; input answers the message box.
      private string Run(Func<Session, ActionResult> action, Session session, string input = "")
      {
         // The prompt reads its answer from here; with empty input ReadLine returns null, which
         // the session treats as No.
         Console.SetIn(new StringReader(input));
         Assert.Equal(ActionResult.Success, action(session));
         // The output buffer is never cleared, so a second Run in the same test returns the log of
         // both runs.
         return output.ToString();
      }

      private static string StoredDataDirectory()
      {
         using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(DataDirectoryKeyPath))
         {
            // This gives null when the key or the value is missing, or when the value is not a
            // string.
            return registryKey?.GetValue("DataDirectory") as string;
         }
      }


      [Fact]
      public void SettingsFileIsStashedAndRestoredUnderItsOwnName()
      {
         // Only the second settings file stands beside the package: its index must name it again.
         File.WriteAllText(Path.Combine(tempDir, "ManicTimeTrackerSettings.json"), "{}");
         // Setup.msi need not exist; the test relies on the action finding the settings file in
         // the folder of this path.
         var session = new Session { ["OriginalDatabase"] = Path.Combine(tempDir, "Setup.msi") };
         Run(CustomActions.CopyManicTimeSettingsToTempFile, session);
         string tempList = session["MANICTIMESETTINGSTEMPPATH"];
         Assert.EndsWith("*1", tempList);

         string installDir = Directory.CreateDirectory(Path.Combine(tempDir, "install")).FullName;
         Run(CustomActions.CopyManicTimeSettingsToInstallDir, new Session { ["CustomActionData"] = tempList + ";" + installDir });

         Assert.Equal("{}", File.ReadAllText(Path.Combine(installDir, "ManicTimeTrackerSettings.json")));
         // The list has the form path*index, so splitting on '*' yields the temporary copy, which
         // must be gone after restoring.
         Assert.False(File.Exists(tempList.Split('*')[0]));
      }


      [Fact]
      public void NoSettingsFileGivesAnEmptyListThatRestoresNothing()
      {
         // The value "stale" shows that the action overwrites the property with an empty list
         // rather than leaving the old value.
         var session = new Session { ["OriginalDatabase"] = Path.Combine(tempDir, "Setup.msi"), ["MANICTIMESETTINGSTEMPPATH"] = "stale" };
         Run(CustomActions.CopyManicTimeSettingsToTempFile, session);
         Assert.Equal("", session["MANICTIMESETTINGSTEMPPATH"]);

         // An empty list before the ';' must restore nothing without throwing; only the log text
         // is checked here.
         Assert.DoesNotContain("Exception", Run(CustomActions.CopyManicTimeSettingsToInstallDir, new Session { ["CustomActionData"] = ";" + tempDir }));
      }


      [Fact]
      public void IniFileLinesSetOrClearPropertiesAndNamelessLinesAreSkipped()
      {
         File.WriteAllLines(Path.Combine(tempDir, "ManicTimeSetup.ini"), new[] { " DATADIR = /data ", "ARGS=a=b", "=skipped", "no sign", "CLEARED=" });
         var session = new Session { ["OriginalDatabase"] = Path.Combine(tempDir, "Setup.msi"), ["CLEARED"] = "old" };
         string log = Run(CustomActions.SetPropertiesFromIniFile, session);

         Assert.Equal("/data", session["DATADIR"]);
         Assert.Equal("a=b", session["ARGS"]);
         Assert.Equal("", session["CLEARED"]);
         Assert.Contains("Ignoring line 3: =skipped", log);
         Assert.Contains("Ignoring line 4: no sign", log);
      }


      [Fact]
      public void UninstallRemovesTheDefaultDataFolderWhenNoneIsStored()
      {
         string defaultDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblatix", "ManicTime");
         Directory.CreateDirectory(defaultDataDir);

         // Run supplies no input here, yet the folder must still be removed, so at UILevel 2 with
         // DELETEDATA=1 no Yes answer is needed.
         string log = Run(CustomActions.OnUninstall, new Session { ["UILevel"] = "2", ["DELETEDATA"] = "1" });

         Assert.False(Directory.Exists(defaultDataDir));
         Assert.DoesNotContain("Exception", log);
      }


      /// <summary>
      /// The cases are: DELETEDATA "0" keeps the data even after "yes"; at UILevel 5 with no
      /// DELETEDATA, "Yes" removes it in any case and "no" keeps it; at UILevel 2 the answer is
      /// never used and the data stays.
      /// </summary>
      [Theory]
      [InlineData("0", "5", "yes", false)]
      [InlineData("", "5", "Yes", true)]
      [InlineData("", "5", "no", false)]
      [InlineData("", "2", "yes", false)]
      public void UninstallRemovesTheStoredDataFolderOnlyWhenAskedTo(string deleteData, string uiLevel, string answer, bool removed)
      {
         string dataDir = Directory.CreateDirectory(Path.Combine(tempDir, "data")).FullName;
         using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(DataDirectoryKeyPath))
         {
            registryKey.SetValue("DataDirectory", dataDir);
         }

         Run(CustomActions.OnUninstall, new Session { ["UILevel"] = uiLevel, ["DELETEDATA"] = deleteData }, answer + "\n");

         Assert.Equal(!removed, Directory.Exists(dataDir));
         // Removing the folder must also delete the registry value; otherwise the value must still
         // point to the folder.
         Assert.Equal(removed ? null : dataDir, StoredDataDirectory());
      }


      [Theory]
      [InlineData(false)]
      [InlineData(true)]
      public void DeletingSettingsRemovesTheirFolderOnlyOnceItIsEmpty(bool holdsOtherFile)
      {
         string installDir = Directory.CreateDirectory(Path.Combine(tempDir, "install")).FullName;
         File.WriteAllText(Path.Combine(installDir, "ManicTimeSettings.xml"), "");
         File.WriteAllText(Path.Combine(installDir, "ManicTimeTrackerSettings.json"), "");
         if (holdsOtherFile)
            File.WriteAllText(Path.Combine(installDir, "other.txt"), "");

         Run(CustomActions.DeleteManicTimeSettings, new Session { ["CustomActionData"] = installDir });

         // The settings file goes in both cases, but the folder is removed only if nothing else
         // remains in it.
         Assert.Equal(holdsOtherFile, Directory.Exists(installDir));
         Assert.False(File.Exists(Path.Combine(installDir, "ManicTimeTrackerSettings.json")));
      }


      [Fact]
      public void DataDirectoryIsWrittenWhenNoneIsStoredOrANewOneIsGiven()
      {
         Run(CustomActions.WriteDataDirectoryToRegistry, new Session { ["DATADIR"] = "/first" });
         Assert.Equal("/first", StoredDataDirectory());

         // An empty DATADIR leaves the stored value untouched.
         Run(CustomActions.WriteDataDirectoryToRegistry, new Session { ["DATADIR"] = "" });
         Assert.Equal("/first", StoredDataDirectory());

         Run(CustomActions.WriteDataDirectoryToRegistry, new Session { ["DATADIR"] = "/second" });
         Assert.Equal("/second", StoredDataDirectory());
      }


      [Fact]
      public void InstallDirVariablesAndTokensAreExpandedIgnoringCase()
      {
         var session = new Session { ["INSTALLDIR"] = @"%home%\[localapplicationdata]\[UsernameAndDomain]" };
         Run(CustomActions.ResolveInstallDirVariables, session);

         string expected = Environment.GetEnvironmentVariable("HOME") + @"\" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + Environment.UserName;
         Assert.Equal(expected, session["INSTALLDIR"]);
      }


      [Fact]
      public void ReplaceIgnoringCaseNeverSearchesTheValueItPutInAndRejectsAnEmptyName()
      {
         // "%Temp%" and "%TEMP%" both match "%temp%", and the "%TEMP%" inside each inserted value
         // is never matched again, so the result holds exactly two copies.
         Assert.Equal(@"a%TEMP%\xa%TEMP%", CustomActions.ReplaceIgnoringCase(@"%Temp%\x%TEMP%", "%temp%", "a%TEMP%"));
         Assert.Throws<ArgumentException>(() => CustomActions.ReplaceIgnoringCase("x", "", "y"));
      }
   }
}
