// Does Windows Installer's part, and no more: runs the custom actions named on the command line, in that
// order, with one session whose CustomActionData holds OWAFolder, as the installer passes it.
using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

namespace InstallUtils.Example
{
    public static class Program
    {
        public static int Main(string[] actions)
        {
            // Every action gets this same session, run in command-line order.
            Session session = new Session(new Dictionary<string, string> { { "OWAFolder", CustomActions.GetOwaLocation() } });
            foreach (string action in actions)
            {
                // The name must match a public static method of CustomActions exactly. An unknown
                // name leaves GetMethod with null and throws.
                ActionResult result = (ActionResult)typeof(CustomActions).GetMethod(action).Invoke(null, new object[] { session });
                Console.WriteLine(action + ": " + result);
                // Stops at the first failure, and the remaining actions never run.
                if (result == ActionResult.Failure) return 1;
            }
            return 0;
        }
    }
}
