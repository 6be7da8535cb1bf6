using System;
using System.Collections.Generic;
using RestService.Data;

namespace Example
{
    /// <summary>
    /// Checks the api key against the service, then prints each of the key's projects with its
    /// components. Usage: Example.exe http://127.0.0.1:8089/ key-one
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe <base address, ending in /> <api key>");
                return 2;
            }
            var rest = new RestCall(args[1], args[0]);
            if (!rest.CheckLogin())
            {
                return 1;
            }
            foreach (Project_v2 project in rest.GetProjects() ?? new List<Project_v2>())
            {
                Console.WriteLine(project.Id + " " + project.Name);
                foreach (Component component in rest.GetComponents_v2(project.Id)?.Components ?? new List<Component>())
                {
                    Console.WriteLine("  " + component.Structure + " " + component.Name);
                }
            }
            return 0;
        }
    }
}
