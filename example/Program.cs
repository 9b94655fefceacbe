using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Reflection;

namespace ManicTimeCustomActions
{
   // Does the installer's part of running a custom action: sets the given properties on a session,
   // calls the action with it and prints the result.
   public static class Program
   {
      public static int Main(string[] args)
      {
         MethodInfo action = args.Length == 0 ? null : typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);

         if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false))
            return Usage();

         var session = new Session();

         for (int i = 1; i < args.Length; ++i)
         {
            int equalSignPos = args[i].IndexOf('=');
            if (equalSignPos <= 0)
               return Usage();
            session[args[i].Substring(0, equalSignPos)] = args[i].Substring(equalSignPos + 1);
         }

         Console.WriteLine("Result: " + action.Invoke(null, new object[] { session }));
         return 0;
      }


      private static int Usage()
      {
         Console.Error.WriteLine("Usage: RunCustomAction.exe CustomActionName [NAME=value ...]");
         return 1;
      }
   }
}
