// Stand-in for Windows Installer, the host of the custom actions, which these machines lack: the part of
// WiX DTF's Microsoft.Deployment.WindowsInstaller that CustomActions calls, plus a way to make a session.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        public Session(Dictionary<string, string> customActionData)
        {
            CustomActionData = customActionData;
        }

        public Dictionary<string, string> CustomActionData { get; }

        public void Log(string msg)
        {
            // Writes to the console; DTF's Session.Log writes to the installer log.
            Console.WriteLine(msg);
        }
    }
}
