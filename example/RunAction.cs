using CalroFen;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RunAction
{
    /// <summary>
    /// Does the installer's part: RunAction ACTION [ACTION ...] [NAME=value ...] runs the named
    /// custom actions on one session and prints their results, the properties and the temporary rows.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Session session = new Session();
            List<string> actions = new List<string>();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (equals > 0)
                {
                    session[arg.Substring(0, equals)] = arg.Substring(equals + 1);
                }
                else
                {
                    actions.Add(arg);
                }
            }
            foreach (string action in actions)
            {
                MethodInfo method = typeof(CustomActions).GetMethod(action, BindingFlags.Public | BindingFlags.Static);
                if (method == null || method.GetCustomAttribute<CustomActionAttribute>() == null)
                {
                    Console.WriteLine(action + ": no such custom action");
                    Environment.Exit(1);
                }
                try
                {
                    Console.WriteLine(action + ": " + method.Invoke(null, new object[] { session }));
                }
                catch (TargetInvocationException exp)
                {
                    // As the installer does, an action that throws is logged and fails.
                    session.Log(exp.InnerException.ToString());
                    Console.WriteLine(action + ": " + ActionResult.Failure);
                }
            }
            foreach (KeyValuePair<string, string> property in session.Properties)
            {
                Console.WriteLine(property.Key + "=" + property.Value);
            }
            foreach (KeyValuePair<string, Record> row in session.Database.TemporaryRows)
            {
                Console.WriteLine("{0}: {1} | {2} | {3} | {4}", row.Key, row.Value[1], row.Value[2], row.Value[3], row.Value[4]);
            }
            // Like the installer's custom-action server, end the process even if a dialog is open.
            Environment.Exit(0);
        }
    }
}
