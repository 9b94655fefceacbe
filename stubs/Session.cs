// A stand-in for the Windows Installer session API (Microsoft.Deployment.WindowsInstaller), which
// these machines lack: only the members that src/CustomActions.cs calls. Properties live in memory,
// the log goes to standard output and the Yes/No message box reads its answer from standard input.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
   [AttributeUsage(AttributeTargets.Method)]
   public sealed class CustomActionAttribute : Attribute
   {
   }

   public enum ActionResult
   {
      Success,
      Failure,
   }

   public enum InstallMessage
   {
      Warning = 0x02000000,
   }

   public enum MessageResult
   {
      Yes = 6,
      No = 7,
   }

   public class Record
   {
      public string FormatString { get; set; }
   }

   public class Session
   {
      private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

      // A property that was never set reads as "", as in the installer.
      public string this[string property]
      {
         get
         {
            string value;
            return properties.TryGetValue(property, out value) ? value : "";
         }
         set
         {
            properties[property] = value;
            Log("PROPERTY CHANGE: Setting {0} property. Its new value: '{1}'.", property, value);
         }
      }

      public void Log(string msg)
      {
         Console.WriteLine(msg);
      }

      public void Log(string format, params object[] args)
      {
         Log(string.Format(format, args));
      }

      // Shows the record's text as the Yes/No message box would and reads the answer as a line:
      // "y" or "yes" in any case is Yes; anything else, or the end of input, is No.
      public MessageResult Message(InstallMessage messageType, Record record)
      {
         Console.WriteLine(record.FormatString);
         Console.Write("[Yes/No] ");
         string answer = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
         return answer == "y" || answer == "yes" ? MessageResult.Yes : MessageResult.No;
      }
   }
}
