using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace SlientAppRestart
{
    class Program
    {
        static bool stillOpen = true;
        static string appName = string.Empty;
        static string exeName = string.Empty;

        static void Main(string[] args)
        {
            if(args.Length == 0)
            {
                Console.WriteLine("No Application Name and/or Executable argument found.");
            }
            else
            {
                // Put all arguments into single string
                var arg = string.Join(" ", args);
                // Split the string into argument constructs on a '-' or '/' that follows a space
                // and comes before a one-letter key, so names and paths may hold either
                string[] argArray = System.Text.RegularExpressions.Regex.Split(arg, @"(?:^|\s)[-/](?=\S\s)");

                foreach (string argument in argArray)
                {
                    // Grab key value pair
                    if(argument.Length > 2)
                    {
                        // Determine construct of the argument
                        string key = argument.Substring(0, 2);
                        // For "-n Notepad", splitting leaves "n Notepad", so the key is "n " with
                        // its space and the value is " Notepad" until trimmed.
                        string value = argument.Remove(0, 2);
                        
                        // Keys match only as a letter followed by a space, so "-nNotepad" is
                        // ignored. A repeated key keeps its last value.
                        switch (key)
                        {
                            case "n ":
                                appName = value.Trim();
                                break;
                            case "e ":
                                exeName = value.Trim();
                                break;
                            default:
                                break;
                        }
                    }
                }

                // If either name is missing, the program ends without a message and starts
                // nothing.
                if(!string.IsNullOrEmpty(appName) && !string.IsNullOrEmpty(exeName))
                {
                    Console.WriteLine("Waiting for " + appName + " to close...");
                    while (stillOpen)
                    {
                        // Process names have no ".exe" extension, so appName must not have
                        // one either.
                        int runningCount =
                            Process.GetProcessesByName(appName)
                                .Count();

                        if (runningCount == 0)
                        {
                            stillOpen = false;
                        }
                    }
                    
                    // This is reached only once no process with that name is found.
                    Process.Start(exeName);
                }
            }
        }
    }
}
