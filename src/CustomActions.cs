/*
 * Windows Installer custom actions that read and change session properties, files and a registry
 * value while the product is installed or removed. One action copies settings files found beside
 * the launched package to temp files and stores their paths in a property as comma-separated
 * "path*index" entries. A later action gets that list and the install directory through
 * CustomActionData and copies the files into place. Other actions load properties from an ini file
 * next to the package, expand variables in INSTALLDIR, keep a data-directory value under the
 * current user's hive and may delete the data folder on uninstall. Every action except the
 * registry write logs its exceptions and returns Success.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ManicTimeCustomActions
{
   public static class CustomActions
   {
      /// <summary>
      /// Windows message-box flag for Yes/No buttons, OR-ed with the Warning message type in
      /// OnUninstall so the prompt can return Yes or No.
      /// </summary>
      private const int YesNoButtons = 4;
      private const string DataDirectoryKeyPath = @"Software\Oblatix\ManicTime";
      private const string DataDirectoryValueName = "DataDirectory";

      /// <summary>
      /// The position of each name is the index stored in the temp-path list and later used to pick
      /// the target file name, so both copy actions depend on this order.
      /// </summary>
      static readonly string[] SettingsFileNames = new string[]
      {
            "ManicTimeSettings.xml",
            "ManicTimeTrackerSettings.json",
      };


      /// <summary>
      /// Looks for each settings name in the folder of OriginalDatabase and copies the files it
      /// finds to new temp files. For example, if only the second file exists, the property becomes
      /// "&lt;temp path&gt;*1". If none exist it is set to an empty string. If an exception occurs
      /// first, the property is left as it was.
      /// </summary>
      [CustomAction]
      public static ActionResult CopyManicTimeSettingsToTempFile(Session session)
      {
         try
         {
            List<string> tempFilePathList = new List<string>();

            int settingsIndex = 0;

            foreach (string settingsFileName in SettingsFileNames)
            {
               string settingsFileSourcePath = Path.Combine(Path.GetDirectoryName(session["OriginalDatabase"]), settingsFileName);

               session.Log("Settings file source path: " + settingsFileSourcePath);

               if (File.Exists(settingsFileSourcePath))
               {
                  session.Log("Source file exists.");
                  // GetTempFileName creates an empty file, so the copy must be allowed to
                  // overwrite it.
                  string tempFilePath = Path.GetTempFileName();
                  File.Copy(settingsFileSourcePath, tempFilePath, true);
                  // The index counts every name, including missing ones, so it stays aligned with
                  // SettingsFileNames after the split in CopyManicTimeSettingsToInstallDir.
                  tempFilePathList.Add(tempFilePath + "*" + settingsIndex.ToString());
               }

               ++settingsIndex;
            }

            session["MANICTIMESETTINGSTEMPPATH"] = String.Join(",", tempFilePathList.ToArray());
         }
         catch (Exception ex)
         {
            session.Log(ex.ToString());
         }
         return ActionResult.Success;
      }


      /// <summary>
      /// Expects CustomActionData as "list;installDir", where list has the format built by
      /// CopyManicTimeSettingsToTempFile. If there is no ';', reading element 1 throws, and the
      /// exception is only logged.
      /// </summary>
      [CustomAction]
      public static ActionResult CopyManicTimeSettingsToInstallDir(Session session)
      {
         try
         {
            string[] customActionData = session["CustomActionData"].Split(';');
            string installDir = customActionData[1];
            string[] settingsFileInfoArr = customActionData[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // An empty temp list yields no entries, so nothing is copied.
            foreach (string settingsFileInfo in settingsFileInfoArr)
            {
               // An entry without '*' makes reading element 1 throw, and an index outside
               // SettingsFileNames throws as well. Either one ends the whole loop through the
               // catch below.
               string[] settingsFileArr = settingsFileInfo.Split('*');
               string settingsFileTempPath = settingsFileArr[0];
               int settingsIndex = Int32.Parse(settingsFileArr[1]);
               string settingsFileTargetPath = Path.Combine(installDir, SettingsFileNames[settingsIndex]);

               session.Log("Settings file temp path: " + settingsFileTempPath);
               session.Log("Settings file target path: " + settingsFileTargetPath);

               if (File.Exists(settingsFileTempPath))
               {
                  session.Log("Source file exists.");
                  // The file overwrites any existing file in the install directory, and the temp
                  // file is deleted only after the copy succeeds.
                  File.Copy(settingsFileTempPath, settingsFileTargetPath, true);
                  session.Log("Deleting settings file: " + settingsFileTempPath);
                  File.Delete(settingsFileTempPath);
               }
            }
         }
         catch (Exception ex)
         {
            session.Log(ex.ToString());
         }
         return ActionResult.Success;
      }


      /// <summary>
      /// Each line of the setup ini file beside the package sets a session property. "DATADIR =
      /// D:\Data " sets DATADIR to "D:\Data", and "A=" sets A to an empty string. Lines with no '='
      /// or with nothing but spaces before it are logged and skipped.
      /// </summary>
      [CustomAction]
      public static ActionResult SetPropertiesFromIniFile(Session session)
      {
         try
         {
            string setupIniSourcePath = Path.Combine(Path.GetDirectoryName(session["OriginalDatabase"]), "ManicTimeSetup.ini");

            session.Log("Installation settings file path: " + setupIniSourcePath);

            if (File.Exists(setupIniSourcePath))
            {
               session.Log("Installation settings file exists.");

               var lines = File.ReadAllLines(setupIniSourcePath);

               session.Log("Installation settings file contains {0} lines.", lines.Length);

               int lineNumber = 0;

               foreach (var line in lines)
               {
                  ++lineNumber;

                  int equalSignPos = line.IndexOf('=');

                  // A value of -1 (no '=') and a value of 0 (leading '=') both give an empty name.
                  // Only the first '=' splits the line, so later ones stay in the value.
                  string propertyName = equalSignPos <= 0 ? "" : line.Substring(0, equalSignPos).Trim();

                  if (propertyName == "")
                  {
                     session.Log("Ignoring line {0}: {1}", lineNumber, line);
                  }
                  else
                  {
                     session[propertyName] = equalSignPos == line.Length - 1 ? "" : line.Substring(equalSignPos + 1).Trim();
                  }
               }
            }
         }
         catch (Exception ex)
         {
            session.Log(ex.ToString());
         }
         return ActionResult.Success;
      }


      [CustomAction]
      public static ActionResult OnUninstall(Session session)
      {
         try
         {
            // The UI level is read before any other work; a non-numeric value throws and skips the
            // rest of the action.
            var uiLevel = Convert.ToInt32(session["UILevel"]);

            string dataDirectoryPath = ReadDataDirectoryValueFromRegistry();

            // Falls back to the default folder under LocalApplicationData when the registry has no
            // value or it is empty.
            if (string.IsNullOrEmpty(dataDirectoryPath))
               dataDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Oblatix\ManicTime");

            if (Directory.Exists(dataDirectoryPath))
            {
               var deleteData = session["DELETEDATA"];

               // Tri-state value: "1" means delete, any other non-empty value means keep, and an
               // unset property gives null, which means undecided.
               bool? deleteDataFolder = !string.IsNullOrEmpty(deleteData) ? (bool?)(deleteData == "1") : null;

               // The user is asked only when the UI level is 3 or higher and DELETEDATA gave no
               // answer. Only a Yes reply sets deletion. With a lower UI level and no answer, the
               // folder is kept.
               if (uiLevel >= 3 && !deleteDataFolder.HasValue)
               {
                  var messageId = (InstallMessage)((int)InstallMessage.Warning | YesNoButtons);
                  var messageResult = session.Message(
                     messageId,
                     new Record { FormatString = string.Format("Would you like to remove ManicTime data files?\n\nWarning! All your ManicTime data will be lost!\n\nFolder {0} will be removed from the system!", dataDirectoryPath) });

                  session.Log("Message result: " + messageResult.ToString());
                  if (messageResult == MessageResult.Yes)
                  {
                     deleteDataFolder = true;
                  }
               }

               if (deleteDataFolder == true)
               {
                  // Deletes the folder recursively, then removes the registry value so later reads
                  // fall back to the default path.
                  Directory.Delete(dataDirectoryPath, true);
                  WriteDataDirectoryValueToRegistry(null);
               }
            }
         }
         catch (Exception ex)
         {
            session.Log(ex.ToString());
         }
         return ActionResult.Success;
      }


      /// <summary>
      /// CustomActionData is the directory that holds the settings files. Each listed file found
      /// there is deleted, and the directory itself is removed once it holds no files or
      /// subdirectories.
      /// </summary>
      [CustomAction]
      public static ActionResult DeleteManicTimeSettings(Session session)
      {
         try
         {
            foreach (string settingsFileName in SettingsFileNames)
            {
               var dirPath = session["CustomActionData"];
               var filePath = Path.Combine(dirPath, settingsFileName);
               session.Log("Checking for manic time settings at " + filePath);

               if (File.Exists(filePath))
               {
                  session.Log(filePath + " found. Deleting...");
                  File.Delete(filePath);
                  session.Log(filePath + " deleted.");

                  // This check runs after each deletion. Once the directory is removed, later
                  // names are just logged as not found.
                  if (Directory.GetFiles(dirPath).Length == 0 && Directory.GetDirectories(dirPath).Length == 0)
                  {
                     session.Log(dirPath + " is empty. Deleting...");
                     Directory.Delete(dirPath, false);
                     session.Log(dirPath + " deleted.");
                  }
                  else
                  {
                     session.Log(dirPath + " is not empty.");
                  }
               }
               else
               {
                  session.Log(filePath + " not found.");
               }
            }
         }
         catch (Exception ex)
         {
            session.Log(ex.ToString());
         }
         return ActionResult.Success;
      }


      /// <summary>
      /// Example cases: with no key and DATADIR "", the empty value is written; with "C:\A" stored
      /// and DATADIR "", nothing is written; with "C:\A" stored and DATADIR "C:\B", "C:\B" is
      /// written. The action fails only when the write fails and the new value is non-empty. It has
      /// no catch, so registry exceptions propagate.
      /// </summary>
      [CustomAction]
      public static ActionResult WriteDataDirectoryToRegistry(Session session)
      {
         string oldValue = ReadDataDirectoryValueFromRegistry();
         string newValue = session["DATADIR"];

         session.Log("oldValue: " + (oldValue ?? "(null)"));
         session.Log("newValue: " + (newValue ?? "(null)"));

         // We have to write the registry value if the key doesn't exist (oldValue == null). (Otherwise preparation actions would fail due to missing registry key.)
         // newValue should always be specified but empty newValue means "Don't write the value.".
         // In other cases write the registry value only if the value would change.

         if (oldValue == null || (newValue != "" && oldValue != newValue))
         {
            var dataDirectoryWriteSucceeded = WriteDataDirectoryValueToRegistry(newValue);

            if (!dataDirectoryWriteSucceeded)
            {
               session.Log("Could not create registry key '{0}'.", DataDirectoryKeyPath);
               if (newValue != "")
                  return ActionResult.Failure;
            }
            else
            {
               session.Log("New value set");
            }
         }

         return ActionResult.Success;
      }


      /// <summary>
      /// If expansion throws, the exception is logged and INSTALLDIR keeps its original value.
      /// </summary>
      [CustomAction]
      public static ActionResult ResolveInstallDirVariables(Session session)
      {
         try
         {
            session["INSTALLDIR"] = ResolveDirectoryVariables(session["INSTALLDIR"]);
         }
         catch (Exception ex)
         {
            session.Log(ex.ToString());
         }
         return ActionResult.Success;
      }


      /// <summary>
      /// Expands %NAME% for each environment variable, then four bracketed folder and user tokens.
      /// All matches ignore case, so "%temp%" and "%TEMP%" expand alike. A null or empty path is
      /// returned unchanged.
      /// </summary>
      private static string ResolveDirectoryVariables(string path)
      {
         if (string.IsNullOrEmpty(path))
            return path;

         foreach (DictionaryEntry environmentVariable in Environment.GetEnvironmentVariables())
         {
            if (environmentVariable.Value == null)
            {
               // Usually doesn't happen but
               //
               // From the documentation of GetEnvironmentVariables():
               // "This method may return duplicate variable names with different values, or an empty string if the variable has no value."
               continue;
            }
            path = ReplaceIgnoringCase(path, string.Format("%{0}%", environmentVariable.Key), (string)environmentVariable.Value);
         }
         path = ReplaceIgnoringCase(path, "[LocalApplicationData]", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
         path = ReplaceIgnoringCase(path, "[ApplicationData]", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
         path = ReplaceIgnoringCase(path, "[MyDocuments]", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
         path = ReplaceIgnoringCase(path, "[UsernameAndDomain]", GetUserAndDomain());
         return path;
      }


      private static string ReadDataDirectoryValueFromRegistry()
      {
         using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(DataDirectoryKeyPath))
         {
            // Returns null when the key is missing, the value is absent or the value is not a
            // string. The using block closes the key.
            return registryKey == null ? null : registryKey.GetValue(DataDirectoryValueName) as string;
         }
      }


      /// <summary>
      /// Returns true after a set or delete. With no key and a null value it returns true, since
      /// there is nothing to remove. It returns false only when a value was to be written and no
      /// key could be opened or created.
      /// </summary>
      private static bool WriteDataDirectoryValueToRegistry(string newValue)
      {
         // The key is opened for writing and created if it is absent and a value is to be written;
         // with no key there is no value to delete. The finally block closes whichever key was obtained.
         RegistryKey writableRegistryKey = Registry.CurrentUser.OpenSubKey(DataDirectoryKeyPath, true);
         try
         {
            if (writableRegistryKey == null && newValue != null)
               writableRegistryKey = Registry.CurrentUser.CreateSubKey(DataDirectoryKeyPath);

            if (writableRegistryKey == null)
               return newValue == null;

            if (newValue == null)
               writableRegistryKey.DeleteValue(DataDirectoryValueName, false);
            else
               writableRegistryKey.SetValue(DataDirectoryValueName, newValue, RegistryValueKind.String);

            return true;
         }
         finally
         {
            writableRegistryKey?.Close();
         }
      }


      private static string GetUserAndDomain()
      {
         var nameParts = WindowsIdentity.GetCurrent().Name.Split('\\');
         if (nameParts.Length == 1 || string.Compare(nameParts[0], Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) == 0)
            return nameParts[nameParts.Length - 1]; // Local user account
         else
            return string.Format("{1}.{0}", nameParts[0], nameParts[1]); // Domain user account
      }


      /// <summary>
      /// Replaces all ocurrences of string <paramref name="name"/> to <paramref name="value"/> while ignoring case.
      /// </summary>
      /// <returns>
      /// String with all occurences of <paramref name="name"/> (ignoring case) replaced with <paramref name="value"/>.
      /// </returns>
      public static string ReplaceIgnoringCase(string content, string name, string value)
      {
         // An empty name would match at every position and never advance, so it is rejected.
         if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name must not be empty.", "name");
         string result = content;
         int pos = 0;
         while (true)
         {
            int namePos = result.IndexOf(name, pos, StringComparison.InvariantCultureIgnoreCase);
            if (namePos == -1)
            {
               break; // No more occurences of the name found.
            }
            // Example: "a%Temp%b" with name "%TEMP%" and value "X" becomes "aXb".
            result = result.Substring(0, namePos) + value + result.Substring(namePos + name.Length);
            // The search resumes after the inserted value, so a value that contains the name is
            // not replaced again and the loop ends.
            pos = namePos + value.Length;
         }
         return result;
      }
   }
}
